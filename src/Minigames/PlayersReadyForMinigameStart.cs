/*
 * Gathers every client into a minigame scene and starts the game once all of them have loaded. In
 * Start, the server swaps each lobby connection's player object for a new PrefabToPlace instance
 * and marks the lobby as in-game, while each client sends readyUp after a delay. When the server's
 * ready count matches its connection count, ServerStart runs and the ClientRpc fires ClientStart
 * on the clients. Both sides then hide the loading overlay, ask players to spawn and destroy
 * leftover tagged objects.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Multiplayer.Lobby;
using REFERENCE.UI;
using UnityEngine;
using UnityEngine.Events;

namespace Multiplayer.Minigames
{
    public class PlayersReadyForMinigameStart : NetworkBehaviour
    {
        public interface IPlayerTagRemove
        {
            public void SetRemovingTag();
        }

        [SerializeField]
        private string TagToDelete = "LobbyPlayer";

        /// <summary>
        /// Carries a tag across scenes: OnDestroy copies it into TagToDeleteStatic, so the next
        /// instance's ApplyScriptsToPlayers destroys objects with that tag and then clears both
        /// statics.
        /// </summary>
        public static string TagToDeleteAfterDestroyStatic = "";
        public static string TagToDeleteStatic = "";

        /// <summary>
        /// Counts readyUp calls and is compared with NetworkServer.connections.Count;
        /// readyConnections records who sent them, so ConnectionLeft can undo a count.
        /// </summary>
        private int readyUpConnections;
        private readonly HashSet<NetworkConnection> readyConnections = new HashSet<NetworkConnection>();

        [SerializeField]
        private UnityEvent ClientStart;

        [SerializeField]
        private UnityEvent ServerStart;

        [SerializeField]
        private GameObject PrefabToPlace;

        private void Start()
        {
            if (isClient == true)
            {
                // Called with no argument; as a command it runs on the server, where Mirror fills
                // sender with the calling client's connection.
                HelperFunction.Wait(2, () =>
                {
                    readyUp();
                });
            }

            if (isServer)
            {
                foreach (NetworkConnection networkConnection in LobbyNetworkManager.PLAYERS)
                {
                    GameObject tempgameObject = networkConnection.identity.gameObject;
                    // Every new player object spawns at the same fixed position, using this
                    // object's rotation.
                    NetworkServer.ReplacePlayerForConnection(networkConnection, Instantiate(PrefabToPlace, new Vector3(2, 1, -47), gameObject.transform.rotation), true);
                }

                setLobbyIngame();
            }
        }

        [Server]
        private void setLobbyIngame()
        {
            try
            {
                string lobbyCode = LobbyNetworkManager.lobbyData?.code;
                if (string.IsNullOrEmpty(lobbyCode)) { return; }
                // The returned value is discarded, so nothing here waits for the lobby update.
                _ = LobbyNetworkManager.SetLobbyIngame(lobbyCode, "true");
            }
            catch (Exception ex)
            {
                Debug.Log(ex);
            }

        }

        [Command(requiresAuthority = false)]
        private void readyUp(NetworkConnectionToClient sender = null)
        {
            readyUpConnections++;
            readyConnections.Add(sender);

            // With three connections, the third readyUp brings the count to 3 and schedules the
            // start through HelperFunction.Wait.
            if (readyUpConnections == NetworkServer.connections.Count)
            {
                HelperFunction.Wait(0.5f, () =>
                {
                    ServerStart.Invoke();
                    readyUpClientCallback();

                    SceneLoadingOverlay.Hide();

                    ApplyScriptsToPlayers();
                });
            }
        }

        /// <summary>
        /// Called by the network manager when a connection leaves: a ready one no longer counts, and
        /// the start fires when the one that left was the last still loading.
        /// </summary>
        [Server]
        public void ConnectionLeft(NetworkConnection conn)
        {
            if (readyConnections.Remove(conn))
            {
                readyUpConnections--;
            }
            else if (readyUpConnections > 0 && readyUpConnections == NetworkServer.connections.Count)
            {
                HelperFunction.Wait(0.5f, () =>
                {
                    ServerStart.Invoke();
                    readyUpClientCallback();

                    SceneLoadingOverlay.Hide();

                    ApplyScriptsToPlayers();
                });
            }
        }

        [ClientRpc]
        private void readyUpClientCallback()
        {
            ClientStart.Invoke();
            SceneLoadingOverlay.Hide();

            ApplyScriptsToPlayers();
        }

        /// <summary>
        /// Runs on the server inside the start callback and on clients through
        /// readyUpClientCallback. Each connected player object must have a LobbyClient to request
        /// its spawn; objects tagged TagToDelete or the carried static tag are destroyed
        /// afterwards.
        /// </summary>
        private void ApplyScriptsToPlayers()
        {
            foreach (var go in LobbyNetworkManager.GetAllConnectedPlayerGameObjects())
            {
                LobbyClient lc = go.GetComponent<LobbyClient>();
                lc.RequestSpawn();
            }

            if (TagToDelete != "")
            {
                foreach (var go in GameObject.FindGameObjectsWithTag(TagToDelete))
                {
                    Destroy(go);
                }
            }

            if (TagToDeleteStatic != "")
            {
                foreach (var go in GameObject.FindGameObjectsWithTag(TagToDeleteStatic))
                {
                    Destroy(go);
                }
                TagToDeleteStatic = "";
                TagToDeleteAfterDestroyStatic = "";
            }
        }

        private void OnDestroy()
        {
            // Hands the after-destroy tag on to the next instance's ApplyScriptsToPlayers.
            TagToDeleteStatic = TagToDeleteAfterDestroyStatic;
        }
    }
}
