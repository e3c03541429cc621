/*
 * Runs the bomb-passing round over the network. ServerStart and ClientStart each build the player
 * list sorted by box name, so indices sent in RPCs name the same player everywhere. Two seconds
 * later the server picks a random box and starts a random fuse, and the selected player's key
 * press moves the selection, with a one-second cooldown. When the fuse ends, the server explodes
 * that player, removes it on every side and selects again after five seconds. This repeats until
 * one survivor remains; the survivor then gets the victory animation, ranks are recorded and the
 * scene returns to the lobby.
 */
using Mirror;
using Multiplayer.Lobby;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Multiplayer.Minigames.BoxBomber
{
    public class GameHandler : NetworkBehaviour, LobbyLeaderboard.ILeaderboardEntry, PlayersReadyForMinigameStart.IPlayerTagRemove
    {

        /// <summary>
        /// Index into boxBombPlayers of the player holding the bomb, or -1 before the first
        /// selection and between explosions.
        /// </summary>
        [SyncVar(hook = nameof(OnSelectedBoxChanged))] int selectedBoxPlayer = -1; // current selected box
        [SerializeField] GameObject selectedBoxRing;
        [SerializeField] AudioSource selectionChange;
        [SerializeField] CustomAudioSource backgroundMusic;
        /// <summary>
        /// Fuse length in seconds, drawn once per bomb.
        /// </summary>
        private float[] bombTimers = { 10, 11, 12, 8, 3, 22, 16 }; // randomized timer
        private float timeToSleepForNextBox = 5;
        /// <summary>
        /// -1 means no fuse is running; any other value counts down on the server only.
        /// </summary>
        private float timer = -1;
        BoxBomberPlayer[] boxBombPlayers;
        /// <summary>
        /// Players in the order they exploded, with the survivor appended last;
        /// ApplyLeaderboardEntry relies on that order for ranking.
        /// </summary>
        private List<BoxBomberPlayer> explodedPlayers = new List<BoxBomberPlayer>();

        [SyncVar]
        private bool gameStarted = false;

        /// <summary>
        /// Synced so that clients stop sending selection commands during the server-side cooldown
        /// after each pass.
        /// </summary>
        [SyncVar]
        private bool keypressCooldownRequired = false;
        private const float keypressCooldown = 1f;

        /// <summary>
        /// Stores "BoxBomberPlayer" in the static tag field of PlayersReadyForMinigameStart as soon
        /// as the handler wakes.
        /// </summary>
        public void SetRemovingTag()
        {
            PlayersReadyForMinigameStart.TagToDeleteAfterDestroyStatic = "BoxBomberPlayer";
        }

        void Awake()
        {
            SetRemovingTag();
        }

        void Update()
        {
            if(!gameStarted) { return; }
            if (isClient)
            {
                // All three checks run on the client, so only the local holder of the bomb sends
                // the command; the server still checks the sender.
                if(keyPressSelectionChange() && !keypressCooldownRequired && clientSelectedAndCooldownRequired())
                {
                    SelectBoxCommand();
                }
            }

            if (isServer)
            {
                if (timer > 0)
                {
                    timer -= Time.deltaTime;
                }

                // The -1 test keeps this from firing when no fuse is running. A fuse that drops
                // from 0.01 to -0.006 in one frame still explodes.
                if (timer <= 0 && timer != -1)
                {
                    ExplodeServer();
                }
            }
        }

        /// <summary>
        /// Reads the local player's synced flag. Any exception, such as no local player yet, counts
        /// as not selected.
        /// </summary>
        private bool clientSelectedAndCooldownRequired()
        {
            try
            {
                return NetworkClient.localPlayer.gameObject.GetComponent<BoxBomberPlayer>().selected;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }

        private bool keyPressSelectionChange()
        {
            return Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.F);
        }

        public void ClientStart()
        {
            BoxBomberPlayer.AssignBoxes();
            backgroundMusic.FadeIn(4);
            GetAllBoxPlayersSorted();
        }

        public void ServerStart()
        {
            BoxBomberPlayer.AssignBoxes();
            GetAllBoxPlayersSorted();
            // The first selection and gameStarted both wait two seconds after setup.
            HelperFunction.Wait(2f, () => {
                SelectBoxServer();
                gameStarted = true;
            });
        }

        /// <summary>
        /// Sorting by box name gives the same index-to-player mapping on the server and on clients,
        /// and every RPC that carries an index depends on it.
        /// </summary>
        private void GetAllBoxPlayersSorted() {
            List<BoxBomberPlayer> boxes = FindObjectsOfType<BoxBomberPlayer>().ToList();
            boxes.Sort((a, b) => a.playerBox.name.CompareTo(b.playerBox.name));
            boxBombPlayers = boxes.ToArray();
        }

        [Server]
        private void ExplodeServer()
        {
            print("Server Explode");
            timer = -1;
            // The player goes into explodedPlayers before removal. The RPC gets the old index
            // because clients still hold the array before this removal.
            boxBombPlayers[selectedBoxPlayer].selected = false;
            boxBombPlayers[selectedBoxPlayer].Explode();
            explodedPlayers.Add(boxBombPlayers[selectedBoxPlayer]);

            int savedInd = selectedBoxPlayer;

            ExplodeClient(selectedBoxPlayer);

            RemovePlayerAtIndex(savedInd);
            selectedBoxPlayer = -1;

            // Selection resumes after five seconds. Because timer is now -1, SelectBoxServer draws
            // a new fuse.
            HelperFunction.Wait(timeToSleepForNextBox, () =>
            {
                SelectBoxServer();
            });
            
        }

        [ClientRpc]
        void ExplodeClient(int index)
        {
            boxBombPlayers[index].Explode();
            RemovePlayerAtIndex(index);
            backgroundMusic.Pause(0.5f);
            selectedBoxRing.SetActive(false);

            // sleep
            HelperFunction.Wait(timeToSleepForNextBox, () =>
            {
                // The music stays paused once only the survivor is left.
                if (boxBombPlayers.Length == 1) { return; }
                backgroundMusic.UnPause(0.5f);
            });
        }

        void RemovePlayerAtIndex(int index) {
            List<BoxBomberPlayer> boxes = boxBombPlayers.ToList();
            boxes.RemoveAt(index);
            boxBombPlayers = boxes.ToArray();
        }

        [Server]
        private void SelectBoxServer()
        {
            int prev = selectedBoxPlayer;
            print("Server SelectBox " + boxBombPlayers.Length + "boxes length");
            // With one player left and more than one lobby client, the survivor is appended last
            // to explodedPlayers and the round ends two seconds later.
            if(boxBombPlayers.Length == 1 && FindObjectsOfType<LobbyClient>().Length > 1)
            {
                explodedPlayers.Add(boxBombPlayers[0]);
                HelperFunction.Wait(2f, () => {
                    LastSurvivorServer();
                });
                return;
            }
            // A fuse is drawn only when none is running, so passing the bomb keeps the time
            // already spent. An 8-second fuse passed after 5 seconds explodes the next holder 3
            // seconds later.
            if (timer == -1)
            {
                timer = HelperFunction.RandomArrayElement(bombTimers);
            }
            selectedBoxPlayer = HelperFunction.RandomArrayIndex(boxBombPlayers, selectedBoxPlayer);
            if(selectedBoxPlayer == -1) {
                Debug.LogError($"No box selected in {boxBombPlayers.Length}");
                return;
            }

            // Clearing every flag before setting one leaves exactly one player selected.
            BoxBomberPlayer.ResetBoxes();

            boxBombPlayers[selectedBoxPlayer].selected = true;
            print("selected box " + selectedBoxPlayer + " " + boxBombPlayers[selectedBoxPlayer].playerBox.name);

            // The server places the ring itself, and SelectBoxClient repeats the placement on
            // clients.
            selectedBoxRing.transform.parent = boxBombPlayers[selectedBoxPlayer].playerBox.transform;
            selectedBoxRing.transform.localRotation = Quaternion.identity;
            selectedBoxRing.transform.localPosition = new Vector3(0, 1.06f, 0);

            SelectBoxClient(selectedBoxPlayer);
        }

        [Command(requiresAuthority = false)]
        private void SelectBoxCommand(NetworkConnectionToClient sender = null) //Called by the selected player
        {
            // requiresAuthority is false, so any client can call this. The check against the
            // selected player's connection rejects other callers and calls made during the gap
            // after an explosion.
            if (selectedBoxPlayer == -1 || boxBombPlayers[selectedBoxPlayer].connectionToClient != sender) { return; }
            SelectBoxServer();
            keypressCooldownRequired = true;
            HelperFunction.Wait(keypressCooldown, () => {
                keypressCooldownRequired = false;
            });
        }

        void OnSelectedBoxChanged(int oldValue, int newValue)
        {
            
        }

        [ClientRpc]
        private void SelectBoxClient(int b)
        {
            print("client rpc box selected " + b + " " + boxBombPlayers[b].playerBox.gameObject.name);
            selectedBoxRing.SetActive(true);
            selectedBoxRing.transform.parent = boxBombPlayers[b].playerBox.transform;
            selectedBoxRing.transform.localRotation = Quaternion.identity;
            selectedBoxRing.transform.localPosition = new Vector3(0, 1.06f, 0);

            selectionChange.Play();
        }

        [Server]
        void LastSurvivorServer()
        {
            LastSurvivorClient();
            CheckForAchievementSucceeded();
            ApplyLeaderboardEntry();
            HelperFunction.Wait(8, () => {
                print("SWITCHTIG SCENE TO LOBBY");
                // Waits eight seconds after the victory RPC, then switches to LobbyRunning through
                // the first LobbyClient found.
                FindObjectOfType<LobbyClient>().ChangeSceneFromServer("LobbyRunning");
            });
        }

        [ClientRpc]
        void LastSurvivorClient() {
            backgroundMusic.Pause(3);
            selectedBoxRing.SetActive(false);
            BoxBomberPlayer player = boxBombPlayers[0];
            RotateToCamera(player.gameObject);
            player.SetVictoryAnimation();
        }

        private void RotateToCamera(GameObject obj) {
            Camera cam = FindObjectOfType<Camera>();
            // First turns the object to the camera's forward direction, then turns its yaw by 180
            // degrees and drops pitch and roll, so it faces the camera; a camera yaw of 30 gives
            // an object yaw of -150.
            obj.transform.LookAt(obj.transform.position + cam.transform.rotation * Vector3.forward, cam.transform.rotation * Vector3.up);
            obj.transform.rotation = Quaternion.Euler(0, obj.transform.rotation.eulerAngles.y - 180, 0);
        }

        [Server]
        void CheckForAchievementSucceeded() {
            string achievement = "BoxBomberFullLobby";

            // Max players of the minigame whose scene is BoxBomber. The achievement needs every
            // one of them in explodedPlayers, survivor included.
            int maxplayer = (from obj in UnityEngine.Object.FindObjectsOfType<Minigame>() where obj.scene == "BoxBomber" select obj).First().maxPlayer;

            if (explodedPlayers.Count == maxplayer)
            {
                // The connection id is kept so the survivor can be found again three seconds after
                // the return-code event fires.
                int conid = boxBombPlayers[0].connectionToClient.connectionId;
                LobbyOnReturnCodeExecution.OnReturnCodeExecution += () =>
                {
                    HelperFunction.Wait(3, () =>
                    {
                        if (!NetworkServer.active)
                        {
                            Debug.Log("Inactive network server");
                            return;
                        }
                        NetworkIdentity identity = UnityEngine.Object.FindObjectsOfType<NetworkIdentity>().Where(a => a.connectionToClient != null && a.connectionToClient.connectionId == conid).First();
                        try
                        {
                            identity.gameObject.GetComponent<Achievement>().InitAchievementProcedure(achievement);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError(e);
                        }
                    });

                };
            }
        }

        [Server]
        public void ApplyLeaderboardEntry()
        {
            List<LobbyLeaderboard.PlayerPlacement> leaderboard = new List<LobbyLeaderboard.PlayerPlacement>();
            // Reversing in place puts the survivor first: if A explodes, then B, and C survives,
            // the ranks are C 1, B 2, A 3.
            explodedPlayers.Reverse();
            int rank = 1;
            foreach (BoxBomberPlayer player in explodedPlayers)
            {
                leaderboard.Add(new LobbyLeaderboard.PlayerPlacement(rank, player.connectionToClient.connectionId));
                rank++;
            }

            LobbyLeaderboard.instance.AddLeaderboardEntry(SceneManager.GetActiveScene(), leaderboard.ToArray());
            // Only for logging; a failed name lookup is ignored.
            try
            {
                Debug.Log("first place " + explodedPlayers[0].GetComponent<LobbyClient>().playerName);
            } catch (Exception)
            {
            }
            
            
        }

    }
}
