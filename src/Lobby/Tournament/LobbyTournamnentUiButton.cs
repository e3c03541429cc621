/*
 * Hides the pay-in button outside tournaments and forwards its click to the local player's
 * LobbyClient.
 */
using Mirror;
using System;
using UnityEngine;

namespace Multiplayer.Lobby.Tournament
{
    public class LobbyTournamnentUiButton : MonoBehaviour
    {
        [SerializeField] private GameObject payInButton;

        void Start()
        {
            if (!LobbyNetworkManager.instance.isTournament)
            {
                payInButton.SetActive(false);
            }
        }

        void Update()
        {
        }

        public void PayIn()
        {
            try
            {
                // Throws if no local player exists or it has no LobbyClient; the catch rethrows,
                // so the error still reaches the caller.
                NetworkClient.localPlayer.gameObject.GetComponent<LobbyClient>().TournamentPayIn();
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }
    }
}
