/*
 * Drives a lobby through a BoxBomber round and checks who explodes, the order the server stores in
 * its last entry, the survivor's animation and the full-lobby achievement. PlayToTheEnd switches
 * the scene, then polls the server's game handler on every tick and collects connection ids from
 * its exploded list until the server scene is back to the lobby. The tests compare that order with
 * the stored entry. Achievements are read per client from a static list and checked only after
 * extra simulated seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Host;
using Xunit;
using static Example.Program;
using static Tests.Play;

namespace Tests
{
    public class BoxBomberTests
    {
        const string Bomber = "Multiplayer.Minigames.BoxBomber.";

        /// <summary>
        /// The cast throws if the static field holds anything other than a List&lt;string&gt;.
        /// </summary>
        static List<string> Unlocked(World client) => (List<string>)client.Static("Multiplayer.Achievement", "unlocked");

        /// <summary>Plays the round back to the lobby; the connections in the order they left the round, the survivor last.</summary>
        static List<int> PlayToTheEnd(Session session)
        {
            List<int> order = new List<int>();
            Switch(session, "BoxBomber");
            Assert.True(session.RunUntil(() =>
            {
                dynamic handler = session.Server.Find(Bomber + "GameHandler");
                // Before the handler exists, an empty array is iterated, so the poll simply
                // returns the scene check.
                foreach (dynamic player in handler == null ? new object[0] : (IEnumerable)World.Member(handler, "explodedPlayers"))
                {
                    int id = player.connectionToClient.connectionId;
                    // The exploded list is read again on every tick, so the Contains check keeps
                    // each connection once, in first-seen order.
                    if (!order.Contains(id)) { order.Add(id); }
                }
                // RunUntil stops once the server is back in LobbyRunning; 200 is its limit, and
                // the Assert fails if the lobby is not reached by then.
                return Scene(session.Server) == "LobbyRunning";
            }, 200));
            return order;
        }

        [Fact]
        public void AllButOneExplodeOnceAndTheSurvivorWinsAndUnlocksTheFullLobbyAchievement()
        {
            Session session = Lobby(3);
            List<int> order = PlayToTheEnd(session);
            // Three players and two server explosions: the round ends with exactly one player
            // left.
            Assert.Equal(2, session.Log.Count(l => l == "[server] Server Explode"));
            Assert.Equal(3, order.Distinct().Count());
            dynamic entry = LastEntry(session.Server);
            Assert.Equal("BoxBomber", (string)entry.scene);
            // The stored ids are the leave order reversed, so the survivor comes first; for
            // example, a leave order of [2, 3, 1] is stored as [1, 3, 2].
            Assert.Equal(Enumerable.Reverse(order), ConIds(entry));
            session.Step();
            // The match relies on players being named "p" plus their connection id, which holds
            // because Lobby joins p1..pN in order.
            dynamic survivor = session.Clients[0].FindAll(Client).Single(c => c.playerName == "p" + order[2] && c.tag == "BoxBomberPlayer");
            dynamic animator = session.Clients[0].FindAll("UnityEngine.Animator").Single(a => a.transform.parent.gameObject == survivor.gameObject);
            Assert.Contains((string)animator.state, new[] { "Taunt", "Chicken Dance", "Hip Hop Dancing", "Waving" });

            Assert.All(session.Clients, c => Assert.Empty(Unlocked(c)));
            // Nothing is unlocked on return. After six more seconds, only the client whose
            // ConnectionId equals the survivor's holds BoxBomberFullLobby.
            session.Run(6);
            Assert.All(session.Clients, c => Assert.Equal(c.ConnectionId == order[2], Unlocked(c).Contains("BoxBomberFullLobby")));
        }

        [Fact]
        public void OnlyTheSelectedPlayerPassesTheBombAndOnlyOutsideTheCooldown()
        {
            Session session = Lobby(3);
            Switch(session, "BoxBomber");
            // Yields null when no client's local player is selected; "== true" also yields false
            // when Local returns null.
            Func<World> holder = () => session.Clients.FirstOrDefault(c => Local(c, Bomber + "BoxBomberPlayer")?.selected == true);
            Assert.True(session.RunUntil(() => holder() != null, 20));
            World first = holder();
            // A key press from a client that does not hold the bomb must leave the holder
            // unchanged.
            session.Clients.First(c => c != first).Input("E");
            session.Run(0.1f);
            Assert.Same(first, holder());

            first.Input("Space");
            session.Run(0.1f);
            World second = holder();
            Assert.NotNull(second);
            Assert.NotSame(first, second);
            // Pressed right after receiving the bomb, so it is still inside the cooldown and the
            // holder stays the same.
            second.Input("F");
            session.Run(0.1f);
            Assert.Same(second, holder());

            // One second later the cooldown is over, so the holder's E now passes the bomb on.
            session.Run(1);
            second.Input("E");
            session.Run(0.1f);
            Assert.NotSame(second, holder());
        }

        [Fact]
        public void ARoundThatIsNotFullUnlocksNoAchievement()
        {
            // Two players are not a full lobby, so even after the six seconds no client unlocks
            // anything.
            Session session = Lobby(2);
            PlayToTheEnd(session);
            session.Run(6);
            Assert.All(session.Clients, c => Assert.Empty(Unlocked(c)));
        }
    }
}
