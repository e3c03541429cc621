/*
 * Tests the handoff from the lobby to a minigame, players who leave while a scene loads, and
 * third-person movement. Listen attaches a Counter to a UnityEvent on the ready-for-start object
 * through reflection, so the tests can count how often the server and each client fired its start.
 * Scenes change through Play.Switch, time advances with Run, and the assertions sit before and
 * after the start delay.
 */
using System;
using System.Linq;
using Host;
using Xunit;
using static Example.Program;
using static Tests.Play;

namespace Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// Public, with a public Increment, because Delegate.CreateDelegate binds to the method by
        /// name on this instance.
        /// </summary>
        public class Counter
        {
            public int count;
            public void Increment() => count++;
        }

        static Counter Listen(World world, string unityEvent)
        {
            Counter counter = new Counter();
            // The event is fetched by member name, and the UnityAction type is resolved from the
            // world, so the delegate matches the event's own listener type.
            dynamic ready = world.Find("Multiplayer.Minigames.PlayersReadyForMinigameStart");
            ((dynamic)World.Member(ready, unityEvent)).AddListener((dynamic)Delegate.CreateDelegate(world.Type("UnityEngine.Events.UnityAction"), counter, nameof(Counter.Increment)));
            return counter;
        }

        [Fact]
        public void MinigameStartSwapsPlayersWaitsForEveryClientThenStartsOnce()
        {
            Session session = Lobby(3);
            Switch(session, "Quizduel");
            Counter server = Listen(session.Server, "ServerStart");
            Counter[] clients = session.Clients.Select(c => Listen(c, "ClientStart")).ToArray();
            // On the server, every connection's identity is now tagged QuizPlayer: the
            // connection's player object was swapped to the quiz player.
            Assert.All(session.Server.FindAll("Multiplayer.Minigames.Quizduel.QuizPlayer"), p => Assert.Equal("QuizPlayer", p.connectionToClient.identity.tag));
            Assert.All(session.Clients, c => Assert.NotNull(Local(c, "Multiplayer.Minigames.Quizduel.QuizPlayer")));

            // After 1.5 s fewer than three connections are ready, start has not fired, and the
            // lobby movement controllers still exist.
            session.Run(1.5f);
            Assert.Equal(0, server.count);
            Assert.True((int)World.Member(session.Server.Find("Multiplayer.Minigames.PlayersReadyForMinigameStart"), "readyUpConnections") < 3);
            Assert.NotEmpty(session.Server.FindAll("Multiplayer.PlayerMovementControllers.PlayerMovementThirdPerson"));

            // After three more seconds, start has fired exactly once on the server and on each
            // client, and every world has hidden its loading overlay and dropped its movement
            // controllers.
            session.Run(3);
            Assert.Equal(1, server.count);
            Assert.All(clients, c => Assert.Equal(1, c.count));
            foreach (World world in session.Clients.Prepend(session.Server))
            {
                Assert.False((bool)world.Static("REFERENCE.UI.SceneLoadingOverlay", "visible"));
                Assert.Empty(world.FindAll("Multiplayer.PlayerMovementControllers.PlayerMovementThirdPerson"));
            }

            // Right after the switch back, the three quiz players still exist. Four seconds later
            // they are gone everywhere, and the server holds one movement controller per player.
            Switch(session, "LobbyRunning");
            Assert.Equal(3, session.Server.FindAll("Multiplayer.Minigames.Quizduel.QuizPlayer").Length);
            session.Run(4);
            Assert.All(session.Clients.Prepend(session.Server), w => Assert.Empty(w.FindAll("Multiplayer.Minigames.Quizduel.QuizPlayer")));
            Assert.Equal(3, session.Server.FindAll("Multiplayer.PlayerMovementControllers.PlayerMovementThirdPerson").Length);
        }

        [Fact]
        public void PlayersWhoLeaveWhileLoadingNoLongerHoldBackTheStart()
        {
            Session session = Lobby(3);
            Switch(session, "Quizduel");
            // The stuck client is taken out of session.Clients while its connection stays open,
            // and the test expects it never to count as ready.
            World ready = session.Clients[0], leavesReady = session.Clients[1], stuck = session.Clients[2];
            session.Clients.Remove(stuck);
            Counter server = Listen(session.Server, "ServerStart"), client = Listen(ready, "ClientStart");
            session.Run(3);
            // A client that was already ready and then leaves does not release the start; only the
            // stuck client's disconnect does, and then start fires once.
            session.Disconnect(leavesReady);
            session.Run(1);
            Assert.Equal(0, server.count);

            session.Disconnect(stuck);
            session.Run(1);
            Assert.Equal(1, server.count);
            Assert.Equal(1, client.count);
        }

        /// <summary>
        /// Single throws when no LobbyClient, or more than one, carries the name.
        /// </summary>
        static dynamic PlayerOf(World world, string name) => world.FindAll(Client).Single(c => c.playerName == name);
        /// <summary>
        /// Picks the component of the given type that sits on the same game object as the player.
        /// </summary>
        static dynamic On(World world, string type, dynamic player) => world.FindAll(type).Single(c => c.gameObject == player.gameObject);

        [Fact]
        public void MovementFollowsTheCameraJumpsFallsBackAndReachesTheOthers()
        {
            Session session = Lobby(2);
            World p1 = session.Clients[0], p2 = session.Clients[1];
            dynamic own = Local(p1, Client), other = Local(p2, Client);
            // With the camera yawed 90°, forward input should move the player along +x and not
            // along z.
            p1.Find("UnityEngine.Camera").transform.rotation = (dynamic)p1.Call("UnityEngine.Quaternion", "Euler", 0f, 90f, 0f);
            // The free-look camera follows a child of the player's own object.
            Assert.Same(own.gameObject, p1.Find("Cinemachine.CinemachineFreeLook").m_Follow.parent.gameObject);
            float startX = own.transform.position.x, startZ = own.transform.position.z, otherX = other.transform.position.x;

            // One second of full forward input moves the player 4 to 5.5 units on x and none on z,
            // and turns it to face a yaw of about 90°; the other player does not move.
            p1.Input("Vertical", 1);
            session.Run(1);
            Assert.InRange(own.transform.position.x - startX, 4f, 5.5f);
            Assert.InRange(own.transform.position.z - startZ, -0.01f, 0.01f);
            Assert.InRange(own.transform.rotation.eulerAngles.y, 89f, 91f);
            Assert.Equal(otherX, (float)other.transform.position.x);
            // The server and the other client see the same displacement, and both carry the synced
            // animation input magnitude of 1.
            foreach (World world in new[] { session.Server, p2 })
            {
                dynamic seen = PlayerOf(world, "p1");
                Assert.InRange(seen.transform.position.x - startX, 4f, 5.5f);
                Assert.Equal(1f, (float)On(world, "Multiplayer.PlayerMovementControllers.SyncVarPlayerAnimationState", seen).inputMagnitude);
                Assert.Equal(1f, world.FindAll("UnityEngine.Animator").Single(a => a.transform.parent.gameObject == seen.gameObject).parameters["InputMagnitude"]);
            }
            Assert.Equal(1f, (float)On(session.Server, "Multiplayer.PlayerMovementControllers.PlayerMovementThirdPerson", PlayerOf(session.Server, "p1")).AnimatorInputMagnitude);

            p1.Input("Jump");
            session.Run(0.3f);
            // 0.3 s after the jump the player is above 0.5. After 1.5 s more it is back at y 0,
            // with the step offset at 0.3.
            Assert.True(own.transform.position.y > 0.5f);
            session.Run(1.5f);
            Assert.Equal(0f, (float)own.transform.position.y);
            Assert.Equal(0.3f, (float)On(p1, "UnityEngine.CharacterController", own).stepOffset);

            // While the static chat flag is set, movement stops even though forward input is still
            // held.
            p1.SetStatic("Multiplayer.Lobby.LobbyChat", "chatOpen", true);
            float x = own.transform.position.x;
            session.Run(0.5f);
            Assert.Equal(x, (float)own.transform.position.x);
            p1.SetStatic("Multiplayer.Lobby.LobbyChat", "chatOpen", false);
            p1.Input("Vertical", 0);

            // Placed far below the ground, the player is reset after one step to (0, 2, -20), and
            // the server sees z -20 within 0.1 s.
            own.transform.position = (dynamic)Activator.CreateInstance(p1.Type("UnityEngine.Vector3"), 0f, -60f, 0f);
            session.Step();
            Assert.Equal("(0.00, 2.00, -20.00)", own.transform.position.ToString());
            session.Run(0.1f);
            Assert.Equal(-20f, (float)PlayerOf(session.Server, "p1").transform.position.z);
        }
    }
}
