using UnityEngine;

namespace Multiplayer.Lobby
{
    public class LobbyChat : MonoBehaviour
    {
        /// <summary>While the chat is open, typing must not move the player.</summary>
        public static bool chatOpen;
    }
}
