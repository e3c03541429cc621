/*
 * Static helpers that call a tournament backend over HTTP: each builds a URL from the endpoint, a
 * route and path segments, awaits Networking.FetchAsync and returns or checks the response text.
 * NewTournamentLobby sets the shared TournamentLobbyId, which UpdateLobbyStateToMinigame,
 * PayInReceived, PayOutWinner, DeleteTournamentLobby and PlayerLeft then put in their paths. Until
 * it runs, those calls send an empty id segment. PayIn takes its lobby id as a parameter instead.
 * Five calls append ServerSecrets.TournamentSecretKey as the code query parameter, while PayIn and
 * PayInReceived do not.
 */
using Mirror;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Multiplayer.Lobby.Tournament
{
    public static class LobbyTournament
    {
        /// <summary>
        /// Read once when the class is first used; the built-in default applies only when the
        /// environment variable is unset.
        /// </summary>
        public static readonly string TOURNAMENT_ENDPOINT = Environment.GetEnvironmentVariable("TOURNAMENT_ENDPOINT") ?? "https://gameserver.example:8081";
        /// <summary>
        /// DeleteTournamentLobby treats the empty string as meaning no lobby has been created.
        /// </summary>
        public static string TournamentLobbyId { get; private set; } = "";
        public const string NETWORK = "mainnet";
        public const int NetworkId = 1;

        public static async Task<string> NewTournamentLobby()
        {
            // The id is made locally and assigned before the request, so it stays set even if the
            // fetch throws.
            TournamentLobbyId = GenerateId();
            Debug.Log("TournamentLobbyId: " + TournamentLobbyId);
            string response = (await Networking.FetchAsync(TOURNAMENT_ENDPOINT + "/tournament/create/" + TournamentLobbyId + "?code=" + ServerSecrets.TournamentSecretKey, "POST", "{}")).text;
            return response;
        }

        /// <summary>
        /// To be called by the server to tell the backend, that we changed the lobby to minigame state
        /// </summary>
        public static async Task<string> UpdateLobbyStateToMinigame()
        {
            string response = (await Networking.FetchAsync(TOURNAMENT_ENDPOINT + "/tournament/update/" + TournamentLobbyId + "/minigameState" + "?code=" + ServerSecrets.TournamentSecretKey, "GET", "{}")).text;
            return response;
        }

        public static async Task<string> PayIn(string lobbyId, string connectionId, string address)
        {
            Debug.Log("Fetching transaction");
            string response = (await Networking.FetchAsync(TOURNAMENT_ENDPOINT + "/tournament/payin/" + address + "/" + lobbyId + "/" + connectionId, "GET", "{}")).text;
            return response;
        }

        public static async Task<bool> PayInReceived(string txHash)
        {
            string response = (await Networking.FetchAsync(TOURNAMENT_ENDPOINT + "/tournament/payin/received/" + txHash + "/" + TournamentLobbyId, "GET", "{}")).text;
            // Only an exact "true" body counts; "True", surrounding whitespace or any other text
            // gives false.
            return response == "true";
        }

        /// <summary>
        /// Newtonsoft matches these fields to JSON keys by name, ignoring case by default; keys
        /// missing from the response leave their fields null.
        /// </summary>
        public class PayOutWinnerJSON
        {
            public string error;
            public string winnerAddress;
            public string inputUtxo;
            public string withdrawTxHash;
            public string connectionId;
            public string lobbyId;
        }

        public static async Task<PayOutWinnerJSON> PayOutWinner(string connectionId)
        {
            string response = (await Networking.FetchAsync(TOURNAMENT_ENDPOINT + "/tournament/payout/" + TournamentLobbyId + "/" + connectionId + "?code=" + ServerSecrets.TournamentSecretKey, "POST", "{}")).text;
            return JsonConvert.DeserializeObject<PayOutWinnerJSON>(response);
        }

        public static async Task DeleteTournamentLobby()
        {
            // When the id is empty, the check stops before reading LobbyNetworkManager.instance,
            // so no request is sent and no instance is needed.
            if (TournamentLobbyId == "" || !LobbyNetworkManager.instance.isTournament)
            {
                return;
            }
            // TournamentLobbyId is not cleared here, so a second call sends the same id again.
            await Networking.FetchAsync(TOURNAMENT_ENDPOINT + "/tournament/delete/" + TournamentLobbyId + "?code=" + ServerSecrets.TournamentSecretKey, "POST", "{}");
        }

        public static async Task PlayerLeft(string connectionId)
        {
            await Networking.FetchAsync(TOURNAMENT_ENDPOINT + "/tournament/playerleft/" + TournamentLobbyId + "/" + connectionId + "?code=" + ServerSecrets.TournamentSecretKey, "POST", "{}");
        }

        public static string GenerateId()
        {
            // The default GUID format has 36 characters, only hex digits and hyphens, so it needs
            // no escaping in a URL path.
            return Guid.NewGuid().ToString();
        }

    }
}
