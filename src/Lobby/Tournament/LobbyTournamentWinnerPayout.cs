/*
 * After a deferred start, the server in tournament mode pays out the winner of the last
 * leaderboard game. It then passes the result to a LobbyClient and opens a fresh tournament lobby.
 */
using Mirror;
using Newtonsoft.Json;
using System;
using System.Linq;
using UnityEngine;

namespace Multiplayer.Lobby.Tournament
{
    public class LobbyTournamentWinnerPayout : MonoBehaviour
    {
        private void Start()
        {
            HelperFunction.Wait(2, PayOut);
        }

        private async void PayOut()
        {
            if(!NetworkServer.active || !LobbyNetworkManager.instance.isTournament)
            {
                return;
            }
            // Last throws if the leaderboard is empty.
            LobbyLeaderboard.LeaderboardEntry lastGame = LobbyLeaderboard.instance.leaderboard.Last();
            Debug.Log(JsonConvert.SerializeObject(lastGame));
            // First throws when no entry has placement 1; if several do, the first one listed is
            // paid.
            LobbyLeaderboard.PlayerPlacement winner = lastGame.playerPlacements.Where(a => a.placement == 1).First();
            LobbyTournament.PayOutWinnerJSON result = await LobbyTournament.PayOutWinner(winner.conId.ToString());
            // FindObjectOfType returns whichever LobbyClient it finds first.
            UnityEngine.Object.FindObjectOfType<LobbyClient>().PayOutReceived(result);
        
            // NewTournamentLobby replaces TournamentLobbyId, so later calls use the new lobby.
            ResetTournament();
        }

        private async void ResetTournament()
        {
            await LobbyTournament.NewTournamentLobby();
        }

    }
}
