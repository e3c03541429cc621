/*
 * Shared helpers for the test classes. Lobby starts a lobby through Program.StartLobby, joins
 * players named p1 to pN in order, and runs four seconds so everyone is in. Switch asks the
 * server's lobby client to change the scene and runs 0.1 s so the change starts. FixedAnswer
 * serves one fixed body over local HTTP for the tests on how the backend's answers are read.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Example;
using Host;

namespace Tests
{
    /// <summary>Starts sessions as the example does and reads the worlds.</summary>
    static class Play
    {
        public const string Client = "Multiplayer.Lobby.LobbyClient";

        public static Session Lobby(int players, bool tournament = false, string code = null)
        {
            Session session = Program.StartLobby(tournament, code);
            // Join order gives player i the name "p" + i, and the tests match names to connection
            // ids on that basis.
            for (int i = 1; i <= players; i++)
            {
                Program.Join(session, "p" + i);
            }
            // Four simulated seconds let every join complete before the tests act.
            session.Run(4);
            return session;
        }

        public static void Switch(Session session, string scene)
        {
            session.Server.Find(Client).ChangeSceneFromServer(scene);
            session.Run(0.1f);
        }
    }

    /// <summary>Answers every request with the same body, for the rules on what the backend answers.</summary>
    sealed class FixedAnswer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public FixedAnswer(string body)
        {
            // HttpListener prefixes must end in "/", hence the added slash.
            Url = Backend.FreeLocalUrl();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // The background loop answers each request with the body and closes the response; it
            // runs until Dispose closes the listener.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
