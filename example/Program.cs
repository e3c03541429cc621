// The start: plays one session as a person would. Run with --catalogue for the question catalogue alone.
using System;
using System.Linq;
using Host;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Contains("--catalogue"))
            {
                World catalogue = new World("catalogue", 0, "Example.Scenes, Example", line => Console.WriteLine("[catalogue] " + line));
                catalogue.Load("QuestionCatalogue");
                catalogue.Tick();
                return;
            }
            Session session = new Session("LobbyRunning", echo: true);
            foreach (string name in new[] { "Alice", "Bob", "Carol" })
            {
                session.Connect(name, w => w.SetStatic("Multiplayer.Lobby.LobbyClient", "localPlayerName", name));
            }
            session.Run(4);
            World alice = session.Clients[0];
            alice.Input("Vertical", 1);
            session.Run(1);
            alice.Input("Jump");
            session.Run(1);
            alice.Input("Vertical", 0);
            session.Run(1);
            foreach (World w in session.Clients.Prepend(session.Server))
            {
                Console.WriteLine(w.Name + ": " + string.Join(", ", w.FindAll("Multiplayer.Lobby.LobbyClient").Select(c => c.playerName + " at " + c.transform.position)));
            }
        }
    }
}
