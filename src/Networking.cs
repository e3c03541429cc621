/*
 * Sends one HTTP request per call through a shared HttpClient and hands back the response body as
 * text; any method but GET carries the body as UTF-8 JSON.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Multiplayer
{
    public static class Networking
    {
        public class Response
        {
            public string text;
        }

        static readonly HttpClient client = new HttpClient();

        /// <summary>The response body is returned whatever the status, as the web request's text.</summary>
        public static async Task<Response> FetchAsync(string url, string method, string body)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
            if (method != "GET")
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            // No status check is made, so a 403 or 500 body comes back as ordinary text.
            HttpResponseMessage response = await client.SendAsync(request);
            return new Response { text = await response.Content.ReadAsStringAsync() };
        }
    }
}
