using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mirror;
using Multiplayer.Lobby.Tournament;
using Multiplayer.Minigames;
using UnityEngine;

namespace Multiplayer.Lobby
{
    public class LobbyNetworkManager : NetworkManager
    {
        public class LobbyData
        {
            public string code;
        }

        public static LobbyNetworkManager instance;
        /// <summary>Set by whoever launches the server for a lobby.</summary>
        public static LobbyData lobbyData;
        /// <summary>The server's connections in join order.</summary>
        public static readonly List<NetworkConnection> PLAYERS = new List<NetworkConnection>();
        static string LOBBY_ENDPOINT => Environment.GetEnvironmentVariable("LOBBY_ENDPOINT");

        public bool isTournament;

        public override void Awake()
        {
            base.Awake();
            instance = this;
        }

        public override void OnStartServer()
        {
            if (isTournament)
            {
                _ = LobbyTournament.NewTournamentLobby();
            }
        }

        public override void OnStopServer()
        {
            _ = LobbyTournament.DeleteTournamentLobby();
        }

        public override void OnServerConnect(NetworkConnection conn)
        {
            PLAYERS.Add(conn);
        }

        public override void OnServerDisconnect(NetworkConnection conn)
        {
            PLAYERS.Remove(conn);
            base.OnServerDisconnect(conn);
            FindObjectOfType<PlayersReadyForMinigameStart>()?.ConnectionLeft(conn);
            if (isTournament)
            {
                _ = LobbyTournament.PlayerLeft(conn.connectionId.ToString());
            }
        }

        public static async Task SetLobbyIngame(string code, string ingame)
        {
            await Networking.FetchAsync(LOBBY_ENDPOINT + "/lobby/ingame/" + code + "/" + ingame, "POST", "{}");
            if (instance.isTournament)
            {
                await LobbyTournament.UpdateLobbyStateToMinigame();
            }
        }

        public static GameObject[] GetAllConnectedPlayerGameObjects()
        {
            return NetworkServer.connections.Values.Where(c => c.identity != null).Select(c => c.identity.gameObject).ToArray();
        }
    }
}
