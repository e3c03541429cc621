// The start: plays one session as a person would: three players join the lobby (optionally a tournament lobby with
// a pay-in), play a Quizduel round and a BoxBomber round with scripted inputs, walk in the lobby, one leaves and the
// server stops. Run with --catalogue for the question catalogue alone.
using System;
using System.Linq;
using Host;

namespace Example
{
    public static class Program
    {
        const string Client = "Multiplayer.Lobby.LobbyClient", Quiz = "Multiplayer.Minigames.Quizduel.";
        static readonly string[] names = { "Alice", "Bob", "Carol" };

        static void Section(string title) => Console.WriteLine("=== " + title);
        public static dynamic Local(World world, string type) => world.FindAll(type).FirstOrDefault(p => p.isLocalPlayer);
        public static string Scene(World world) => ((dynamic)world.Call("UnityEngine.SceneManagement.SceneManager", "GetActiveScene")).name;
        /// <summary>The last lobby leaderboard entry, and an entry's connections from first place to last.</summary>
        public static dynamic LastEntry(World server) => Enumerable.Last(server.Find("Multiplayer.Lobby.LobbyLeaderboard").leaderboard);
        public static int[] ConIds(dynamic entry) => ((object[])entry.playerPlacements).Select(p => (int)((dynamic)p).conId).ToArray();

        /// <summary>Starts the dedicated server on the lobby, a tournament lobby or not, for the lobby code if there is one.</summary>
        public static Session StartLobby(bool tournament, string code, bool echo = false)
        {
            return new Session("LobbyRunning", w =>
            {
                w.SetStatic("Example.Scenes", "tournament", tournament);
                if (w.ConnectionId != 0 || code == null) { return; }
                dynamic lobbyData = Activator.CreateInstance(w.Type("Multiplayer.Lobby.LobbyNetworkManager+LobbyData"));
                lobbyData.code = code;
                w.SetStatic("Multiplayer.Lobby.LobbyNetworkManager", "lobbyData", (object)lobbyData);
            }, echo);
        }

        /// <summary>A player enters a name and a wallet address and joins.</summary>
        public static World Join(Session session, string name)
        {
            return session.Connect(name, w =>
            {
                w.SetStatic(Client, "localPlayerName", name);
                w.SetStatic(Client, "localWalletAddress", "wallet_" + name.ToLower());
            });
        }
        static string Name(int connectionId) => names[connectionId - 1];

        public static void Main(string[] args)
        {
            if (args.Contains("--catalogue"))
            {
                World catalogue = new World("catalogue", 0, "Example.Scenes, Example", line => Console.WriteLine("[catalogue] " + line));
                catalogue.Load("QuestionCatalogue");
                catalogue.Tick();
                return;
            }
            bool tournament = args.Contains("--tournament");
            string code = args.SkipWhile(a => a != "--code").Skip(1).FirstOrDefault() ?? "LOBBY1";
            using Backend backend = new Backend("example-secret");
            backend.UseForGame();
            Session session = StartLobby(tournament, code, echo: true);
            World server = session.Server;

            Section((tournament ? "Tournament lobby " : "Lobby ") + code + ": players join");
            foreach (string name in names)
            {
                Join(session, name);
            }
            session.Run(4);
            Console.WriteLine("In the lobby: " + string.Join(", ", server.FindAll(Client).Select(c => c.playerName)));
            World alice = session.Clients[0], carol = session.Clients[2];
            if (tournament)
            {
                Section("Alice presses the pay-in button");
                alice.Find("Multiplayer.Lobby.Tournament.LobbyTournamnentUiButton").PayIn();
                session.WaitFor(() => session.Logged("pay-in"));
            }

            Section("Quizduel: Alice and Bob vote History, Carol Science; Alice answers right, Bob always A, Carol never");
            server.Find(Client).ChangeSceneFromServer("Quizduel");
            session.Run(1);
            bool[] voted = new bool[3];
            string[] answered = new string[3];
            string[] board = null;
            session.RunUntil(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    World c = session.Clients[i];
                    if (!voted[i] && c.Find(Quiz + "CategoryLayout") != null && c.Find(Quiz + "QuizCountdown") != null)
                    {
                        voted[i] = true;
                        c.FindAll(Quiz + "Category").First(k => k.category == (i < 2 ? "History" : "Science")).OnCategoryClick();
                    }
                    dynamic player = Local(c, Quiz + "QuizPlayer");
                    dynamic question = c.Find(Quiz + "QuestionLayout")?.currentQuestion;
                    if (i < 2 && player != null && player.questionActive && question != null && answered[i] != question.question)
                    {
                        answered[i] = question.question;
                        c.FindAll(Quiz + "QuestionOptionPanel").First(p => i == 0 ? p.option == question.answer : p.name == "OptionA").OnAnswerClicked();
                    }
                }
                dynamic[] rows = alice.FindAll(Quiz + "LeaderboardRow");
                if (rows.Length == 3 && board == null)
                {
                    board = rows.Select(r => string.Join(" | ", new[] { "placementT", "nameT", "correctT", "timeT" }.Select(f => (string)((dynamic)World.Member(r, f)).text))).ToArray();
                }
                return Scene(server) == "LobbyRunning";
            }, 900);
            Console.WriteLine("Chosen category: " + session.Log.Last(l => l.Contains("selected category:")).Split(':').Last());
            Console.WriteLine("Results board:\n  " + string.Join("\n  ", board ?? new string[0]));
            PrintLeaderboardEntry(server);

            Section("BoxBomber: the bomb holder presses E, the next holder presses E within the cooldown");
            session.Run(4);
            server.Find(Client).ChangeSceneFromServer("BoxBomber");
            session.Run(1);
            int presses = 0;
            World holder = null;
            session.RunUntil(() =>
            {
                World next = session.Clients.FirstOrDefault(c => Local(c, "Multiplayer.Minigames.BoxBomber.BoxBomberPlayer")?.selected == true);
                if (next != null && next != holder && presses < 2)
                {
                    presses++;
                    holder = next;
                    Console.WriteLine(next.Name + " presses E");
                    next.Input("E");
                }
                return Scene(server) == "LobbyRunning";
            }, 300);
            int[] places = PrintLeaderboardEntry(server);
            Console.WriteLine("Explosions in order: " + string.Join(", ", places.Skip(1).Reverse().Select(Name)) + "; winner: " + Name(places[0]));
            session.Run(6);
            foreach (World c in session.Clients)
            {
                Console.WriteLine(c.Name + " achievements: " + string.Join(", ", (System.Collections.Generic.IEnumerable<string>)c.Static("Multiplayer.Achievement", "unlocked")));
            }

            Section("Alice walks forward and jumps");
            Console.WriteLine("Alice before: " + Local(alice, Client).transform.position);
            alice.Input("Vertical", 1);
            session.Run(0.5f);
            alice.Input("Jump");
            session.Run(0.5f);
            alice.Input("Vertical", 0);
            session.Run(1);
            foreach (World w in session.Clients.Prepend(server))
            {
                Console.WriteLine("  seen by " + w.Name + ": " + string.Join(", ", w.FindAll(Client).Select(c => c.playerName + " at " + c.transform.position)));
            }

            Section("Carol leaves, the server stops");
            session.Disconnect(carol);
            session.Run(1);
            session.StopServer();
            session.WaitFor(() => !tournament || backend.Seen().Any(r => r.Contains("/delete/")));

            Section("Summary: what the backend was told");
            foreach (string request in backend.Seen()) { Console.WriteLine("  " + request); }
        }

        /// <summary>Prints the last lobby leaderboard entry; its connections from first place to last.</summary>
        static int[] PrintLeaderboardEntry(World server)
        {
            dynamic entry = LastEntry(server);
            int[] connections = ConIds(entry);
            Console.WriteLine("Lobby leaderboard " + entry.scene + ": " + string.Join(", ", connections.Select((c, i) => (i + 1) + ". " + Name(c))));
            return connections;
        }
    }
}
