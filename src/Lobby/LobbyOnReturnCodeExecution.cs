using System;
using Mirror;
using UnityEngine;

namespace Multiplayer.Lobby
{
    /// <summary>Runs the code that a minigame queued, once, on the server when the lobby scene is back.</summary>
    public class LobbyOnReturnCodeExecution : MonoBehaviour
    {
        public static Action OnReturnCodeExecution;

        void Start()
        {
            if (!NetworkServer.active) { return; }
            Action code = OnReturnCodeExecution;
            OnReturnCodeExecution = null;
            code?.Invoke();
        }
    }
}
