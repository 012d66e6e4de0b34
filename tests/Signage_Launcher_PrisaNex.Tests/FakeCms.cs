/*
 * Runs a loopback HTTP server for the tests. The constructor takes a free port, starts an
 * HttpListener on it and hands the accept loop to a background task. Each request's path and body
 * go into Requests before Handler is asked for a reply. Tests then read what was sent through
 * WaitFor and Count while the server keeps answering. A null from Handler means the default reply
 * is sent.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Signage_Launcher_PrisaNex.Tests
{
    /// <summary>テスト内のループバック HTTP サーバー。受けた要求を記録し、Handler の答えを返す（既定は {"status":"ok"}）。</summary>
    internal sealed class FakeCms : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string BaseUrl;
        public readonly ConcurrentQueue<(string Path, string Body)> Requests = new ConcurrentQueue<(string, string)>();
        public Func<string, string, (int Status, byte[] Body)?> Handler = (_, _) => null;

        public FakeCms()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped right away
            // so that HttpListener can bind the same port under BaseUrl.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and returning here ends
                // the accept loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                var path = ctx.Request.Url.AbsolutePath;
                // Only the path is queued, while Handler also receives the query string. This lets
                // tests match on the path and route on the full URL.
                Requests.Enqueue((path, body));
                var answer = Handler(path + ctx.Request.Url.Query, body) ?? (200, Encoding.UTF8.GetBytes("{\"status\":\"ok\"}"));
                ctx.Response.StatusCode = answer.Status;
                ctx.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                ctx.Response.Close();
            }
        }

        public static (int, byte[]) Json(string json, int status = 200) => (status, Encoding.UTF8.GetBytes(json));

        /// <summary>path への要求のうち pred を満たす最初のものを待つ。</summary>
        public JsonElement WaitFor(string path, Func<JsonElement, bool>? pred = null, int seconds = 60)
        {
            // Polls every 100 ms and rescans the whole queue from the start each pass. It
            // therefore returns the earliest matching request, even one that arrived before the
            // call. Requests with an empty body are skipped because they cannot be parsed as JSON.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            {
                foreach (var r in Requests.Where(r => r.Path.EndsWith(path) && r.Body.Length > 0))
                {
                    var el = JsonDocument.Parse(r.Body).RootElement;
                    if (pred == null || pred(el)) return el;
                }
            }
            throw new TimeoutException("no request to " + path);
        }

        /// <summary>
        /// Matches by path suffix like WaitFor, but also counts requests with empty bodies.
        /// </summary>
        public int Count(string path) => Requests.Count(r => r.Path.EndsWith(path));

        public void Dispose() => _listener.Close();
    }
}
