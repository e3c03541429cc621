/*
 * Hides the tournament hint panel in lobbies that are not tournaments, and gives a UI action that
 * opens the tournament FAQ page.
 */
using UnityEngine;

namespace Multiplayer.Lobby.Tournament
{
    public class LobbyTournamentLobbyUIHint : MonoBehaviour
    {
        [SerializeField] private GameObject parentRect;

        private void Start()
        {
            if(!LobbyNetworkManager.instance.isTournament)
            {
                parentRect.SetActive(false);
            }
        }

        public void OpenFaqUrl()
        {
            Application.OpenURL("https://partygame.example/tournamentfaq");
        }
    }
}
