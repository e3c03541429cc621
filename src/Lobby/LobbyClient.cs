using System.Collections.Generic;
using Mirror;
using Multiplayer.Lobby.Tournament;
using Newtonsoft.Json;
using UnityEngine;

namespace Multiplayer.Lobby
{
    /// <summary>The player's lobby identity; every player prefab carries it and it is kept across scenes.</summary>
    public class LobbyClient : NetworkBehaviour
    {
        /// <summary>What the player entered on this client.</summary>
        public static string localPlayerName = "";
        public static string localWalletAddress = "";
        /// <summary>The server's pending pay-in transaction of each connection.</summary>
        static readonly Dictionary<int, string> payIns = new Dictionary<int, string>();

        [SyncVar] public string playerName;
        [SyncVar] public string walletAddress;
        [SyncVar] public bool tournamentPaid;

        void Start()
        {
            DontDestroyOnLoad(gameObject);
            if (isLocalPlayer)
            {
                SetPlayer(localPlayerName, localWalletAddress);
                RequestSpawn();
            }
        }

        [Command]
        void SetPlayer(string name, string address)
        {
            playerName = name;
            walletAddress = address;
        }

        /// <summary>A second press while the pay-in is pending checks the same transaction again.</summary>
        [Command]
        public void TournamentPayIn()
        {
            PayInServer();
        }

        async void PayInServer()
        {
            int connection = connectionToClient.connectionId;
            if (!payIns.TryGetValue(connection, out string txHash))
            {
                txHash = await LobbyTournament.PayIn(LobbyTournament.TournamentLobbyId, connection.ToString(), walletAddress);
                payIns[connection] = txHash;
            }
            tournamentPaid = await LobbyTournament.PayInReceived(txHash);
            Debug.Log(playerName + " pay-in " + txHash + (tournamentPaid ? " received" : " not received yet"));
        }

        public void PayOutReceived(LobbyTournament.PayOutWinnerJSON result)
        {
            PayOutReceivedClient(JsonConvert.SerializeObject(result));
        }

        [ClientRpc]
        void PayOutReceivedClient(string json)
        {
            LobbyTournament.PayOutWinnerJSON result = JsonConvert.DeserializeObject<LobbyTournament.PayOutWinnerJSON>(json);
            if (result == null) { Debug.Log("Tournament payout: no answer"); }
            else if (result.error != null) { Debug.Log("Tournament payout failed: " + result.error); }
            else { Debug.Log("Tournament payout to " + result.winnerAddress + ": " + result.withdrawTxHash); }
        }

        /// <summary>Puts the player on the new scene's spawn point of its connection; scenes without them leave it.</summary>
        [Command]
        public void RequestSpawn()
        {
            GameObject[] spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");
            int index = LobbyNetworkManager.PLAYERS.IndexOf(connectionToClient);
            if (index < 0 || index >= spawnPoints.Length) { return; }
            transform.position = spawnPoints[index].transform.position;
            SetPositionClient(transform.position);
        }

        [ClientRpc]
        void SetPositionClient(Vector3 position)
        {
            transform.position = position;
        }

        public void ChangeSceneFromServer(string scene)
        {
            NetworkManager.singleton.ServerChangeScene(scene);
        }
    }
}
