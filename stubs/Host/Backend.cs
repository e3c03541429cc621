// Stand-in for the game's web backend: a small HTTP server on 127.0.0.1 and a free port with the tournament and
// lobby routes that the game calls. It keeps what it was told; a pay-in stays unpaid until a test marks it paid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Host
{
    public class Backend : IDisposable
    {
        public class PayIn
        {
            public string tx, address, lobby, connection;
            public bool paid;
        }

        readonly HttpListener listener = new HttpListener();
        public readonly string Url, Secret;
        /// <summary>Every request as "METHOD path", with " refused" where the secret was wrong.</summary>
        public readonly List<string> Requests = new List<string>();
        public readonly List<PayIn> PayIns = new List<PayIn>();

        public Backend(string secret)
        {
            Secret = secret;
            Url = FreeLocalUrl();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>An address on 127.0.0.1 with a port that no one listens on.</summary>
        public static string FreeLocalUrl()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return url;
        }

        /// <summary>Points the game's settings at this backend.</summary>
        public void UseForGame()
        {
            Environment.SetEnvironmentVariable("TOURNAMENT_ENDPOINT", Url);
            Environment.SetEnvironmentVariable("LOBBY_ENDPOINT", Url);
            Environment.SetEnvironmentVariable("TOURNAMENT_SECRET_KEY", Secret);
        }

        public void MarkPaid(string tx)
        {
            lock (this) PayIns.First(p => p.tx == tx).paid = true;
        }

        public string[] Seen()
        {
            lock (this) return Requests.ToArray();
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string code = context.Request.QueryString["code"], body;
                string line = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                lock (this)
                {
                    body = code != null && code != Secret ? null : Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath.Trim('/').Split('/'));
                    Requests.Add(body == null ? line + " refused" : line);
                }
                context.Response.StatusCode = body == null ? 403 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "refused");
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        static string NewHash() => "0x" + Guid.NewGuid().ToString("N");

        string Answer(string method, string[] path) => (method, path) switch
        {
            ("GET", ["tournament", "payin", "received", var tx, var lobby]) =>
                PayIns.Any(p => p.tx == tx && p.lobby == lobby && p.paid) ? "true" : "false",
            ("GET", ["tournament", "payin", var address, var lobby, var connection]) => NewPayIn(address, lobby, connection),
            ("POST", ["tournament", "payout", var lobby, var connection]) => PayOut(lobby, connection),
            ("POST", ["tournament", "create", _]) or ("GET", ["tournament", "update", _, "minigameState"]) or ("POST", ["tournament", "delete", _])
                or ("POST", ["tournament", "playerleft", _, _]) or ("POST", ["lobby", "ingame", _, _]) => "ok",
            _ => null
        };

        string NewPayIn(string address, string lobby, string connection)
        {
            PayIn payIn = new PayIn { tx = NewHash(), address = address, lobby = lobby, connection = connection };
            PayIns.Add(payIn);
            return payIn.tx;
        }

        string PayOut(string lobby, string connection)
        {
            PayIn winner = PayIns.FirstOrDefault(p => p.lobby == lobby && p.connection == connection && p.paid);
            if (winner == null) return JsonSerializer.Serialize(new { error = "connection " + connection + " has not paid in to lobby " + lobby });
            return JsonSerializer.Serialize(new { winnerAddress = winner.address, inputUtxo = winner.tx, withdrawTxHash = NewHash(), connectionId = connection, lobbyId = lobby });
        }

        public void Dispose() => listener.Close();
    }
}
