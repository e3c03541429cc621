/*
 * Runs tournament lobbies against a local Backend and checks which requests the game sends: lobby
 * create, in-game state, player left, delete, pay-ins and payouts, plus the tournament UI. xUnit
 * builds a new instance per test, so the constructor and Dispose give each test its own backend.
 * Rules builds a bare world so LobbyTournament's static methods can be called directly after the
 * tests set environment variables. Await blocks on their Task results.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Host;
using Xunit;
using static Example.Program;
using static Tests.Play;

namespace Tests
{
    public class TournamentTests : IDisposable
    {
        const string Tournament = "Multiplayer.Lobby.Tournament.LobbyTournament";
        readonly Backend backend = new Backend("test-secret");

        public TournamentTests() => backend.UseForGame();
        public void Dispose() => backend.Dispose();

        string LobbyId(Session session) => (string)session.Server.Static(Tournament, "TournamentLobbyId");
        /// <summary>
        /// Waits until the backend has recorded exactly this request line.
        /// </summary>
        bool Seen(Session session, string request) => session.WaitFor(() => backend.Seen().Contains(request));

        [Fact]
        public void LobbyIsRegisteredReportedAndDeleted()
        {
            // The code "T1" appears in the in-game path, while the tournament paths carry the
            // server's lobby id; the player-left path ends in the leaving client's connection id,
            // 2.
            Session session = Lobby(2, tournament: true, code: "T1");
            string id = LobbyId(session);
            Assert.True(Seen(session, "POST /tournament/create/" + id));
            Switch(session, "Quizduel");
            Assert.True(Seen(session, "POST /lobby/ingame/T1/true"));
            Assert.True(Seen(session, "GET /tournament/update/" + id + "/minigameState"));
            session.Disconnect(session.Clients[1]);
            Assert.True(Seen(session, "POST /tournament/playerleft/" + id + "/2"));
            session.StopServer();
            Assert.True(Seen(session, "POST /tournament/delete/" + id));
        }

        [Fact]
        public void PayInStaysUnpaidUntilMarkedThenTheSamePayInIsCheckedAgain()
        {
            Session session = Lobby(2, tournament: true);
            World p1 = session.Clients[0];
            p1.Find("Multiplayer.Lobby.Tournament.LobbyTournamnentUiButton").PayIn();
            // The first pay-in only reaches the received check. The backend records its address,
            // lobby id and connection "1", and the client stays unpaid.
            Assert.True(session.WaitFor(() => backend.Seen().Any(r => r.Contains("/payin/received/"))));
            session.Run(0.2f);
            Backend.PayIn payIn = backend.PayIns.Single();
            Assert.Equal(("wallet_p1", LobbyId(session), "1"), (payIn.address, payIn.lobby, payIn.connection));
            Assert.False((bool)Local(p1, Client).tournamentPaid);

            // Once the transaction is marked, the same pay-in is checked again: still one pay-in
            // recorded, and two received checks for that transaction.
            backend.MarkPaid(payIn.tx);
            p1.Find("Multiplayer.Lobby.Tournament.LobbyTournamnentUiButton").PayIn();
            Assert.True(session.WaitFor(() => (bool)Local(p1, Client).tournamentPaid));
            Assert.Single(backend.PayIns);
            Assert.Equal(2, backend.Seen().Count(r => r.Contains("/payin/received/" + payIn.tx + "/")));
        }

        [Fact]
        public void ReturnToTheLobbyPaysTheLastWinnerToEveryClientAndRegistersANewLobby()
        {
            Session session = Lobby(2, tournament: true);
            string id = LobbyId(session);
            foreach (World client in session.Clients)
            {
                client.Find("Multiplayer.Lobby.Tournament.LobbyTournamnentUiButton").PayIn();
            }
            Assert.True(session.WaitFor(() => backend.PayIns.Count == 2));
            backend.PayIns.ForEach(p => backend.MarkPaid(p.tx));
            Switch(session, "BoxBomber");
            Assert.True(session.RunUntil(() => Scene(session.Server) == "LobbyRunning", 120));
            // The winner is the first stored connection id. After the return, the server registers
            // a new lobby id, and the payout goes to the old id.
            int winner = ConIds(LastEntry(session.Server))[0];
            Assert.True(session.WaitFor(() => LobbyId(session) != id && backend.Seen().Contains("POST /tournament/create/" + LobbyId(session)), 10));
            Assert.Contains("POST /tournament/payout/" + id + "/" + winner, backend.Seen());
            session.Run(0.2f);
            foreach (World client in session.Clients)
            {
                Assert.True(session.Logged("[" + client.Name + "] Tournament payout to wallet_p" + winner + ": 0x"));
            }
        }

        [Fact]
        public void HintAndPayInButtonShowOnlyInTournamentLobbiesAndTheFaqLinkOpens()
        {
            // The hint and pay-in button are active only in a tournament lobby, and opening the
            // FAQ is logged in both cases.
            foreach (bool tournament in new[] { false, true })
            {
                Session session = Lobby(1, tournament);
                dynamic hint = session.Clients[0].Find("Multiplayer.Lobby.Tournament.LobbyTournamentLobbyUIHint");
                Assert.Equal(tournament, ((dynamic)World.Member(hint, "parentRect")).activeSelf);
                Assert.Equal(tournament, ((dynamic)World.Member(session.Clients[0].Find("Multiplayer.Lobby.Tournament.LobbyTournamnentUiButton"), "payInButton")).activeSelf);
                hint.OpenFaqUrl();
                Assert.True(session.Logged("[p1] OpenURL https://partygame.example/tournamentfaq"));
            }
        }

        static World Rules() => new World("rules", 0, "Example.Scenes, Example", line => { });
        static T Await<T>(World world, string method, params object[] args) => ((Task<T>)world.Call(Tournament, method, args)).Result;

        [Fact]
        public void BackendAnswersAreReadStrictly()
        {
            World world;
            // Only the exact text "true" counts as received; "True" does not.
            foreach (var (body, received) in new[] { ("true", true), ("True", false) })
            {
                using FixedAnswer answer = new FixedAnswer(body);
                Environment.SetEnvironmentVariable("TOURNAMENT_ENDPOINT", answer.Url);
                world = Rules();
                Assert.Equal(received, Await<bool>(world, "PayInReceived", "0x1"));
            }
            using (FixedAnswer empty = new FixedAnswer(""))
            {
                Environment.SetEnvironmentVariable("TOURNAMENT_ENDPOINT", empty.Url);
                world = Rules();
                // An empty body makes PayOutWinner's result null.
                Assert.Null(((dynamic)world.Call(Tournament, "PayOutWinner", "1")).Result);
            }
        }

        [Fact]
        public void DeleteSendsNothingWithoutALobbyOrOutsideATournamentAndAWrongSecretIsRefused()
        {
            // Delete on a world with no lobby, and on a lobby that is not a tournament, sends no
            // delete request.
            World fresh = Rules();
            ((Task)fresh.Call(Tournament, "DeleteTournamentLobby")).Wait();
            Session session = Lobby(1);
            ((Task)session.Server.Call(Tournament, "NewTournamentLobby")).Wait();
            session.StopServer();
            session.Run(1);
            Assert.DoesNotContain(backend.Seen(), r => r.Contains("/delete/"));
            // With the right secret, the create request is not refused.
            Assert.Contains(backend.Seen(), r => r.StartsWith("POST /tournament/create/") && !r.EndsWith("refused"));

            // With a wrong secret, create returns "refused", and that is the last request the
            // backend records.
            Environment.SetEnvironmentVariable("TOURNAMENT_SECRET_KEY", "wrong");
            World wrong = Rules();
            Assert.Equal("refused", Await<string>(wrong, "NewTournamentLobby"));
            Assert.EndsWith("refused", backend.Seen().Last());
        }
    }
}
