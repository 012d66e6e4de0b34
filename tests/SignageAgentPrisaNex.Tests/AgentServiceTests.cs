/*
 * Runs AgentService against a local HttpListener that plays the API server. Each test instance
 * clears the agent's status and queue files in the run folder, picks a free loopback port, and
 * starts a loop that records every request's path and body and answers {"status":"ok"}. It then
 * points the agent at that server through API_BASE_URL and AUTH_TOKEN. Tests start the agent,
 * block on the recorded requests with a timeout, and check the posted JSON, the written status
 * file and captured console output.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SignageAgentPrisaNex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignageAgentPrisaNex.Tests
{
    // 環境変数と実行フォルダのファイルを使うため並列に走らせない
    public sealed class AgentServiceTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Shared by the background server loop, which adds requests, and the test thread, which
        /// waits on them with TryTake and a timeout.
        /// </summary>
        private readonly BlockingCollection<(string Path, string Body)> _posts = new BlockingCollection<(string, string)>();
        private readonly string _baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _statusPath;
        private readonly string _queuePath;

        public AgentServiceTests()
        {
            _statusPath = Path.Combine(_baseDir, "agent_status.json");
            _queuePath = Path.Combine(_baseDir, "command_queue.json");
            File.Delete(_statusPath);
            File.Delete(_queuePath);
            // xUnit builds a new instance for each test, so each test gets its own port, listener
            // and fresh environment variables.
            var port = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(ServeAsync);
            Environment.SetEnvironmentVariable("API_BASE_URL", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("AUTH_TOKEN", "tok-1");
        }

        private static int FreePort()
        {
            // Binding port 0 makes the OS choose a free port; the listener is stopped right away
            // so HttpListener can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose closes the listener, GetContextAsync throws, and the catch ends the
                // loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    _posts.Add((ctx.Request.Url.AbsolutePath, r.ReadToEnd()));
                // Every request gets the same reply whatever its path, so the agent always sees
                // success.
                var ok = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
                ctx.Response.OutputStream.Write(ok, 0, ok.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Returns only the first request the agent sends within 20 seconds and requires it to be
        /// the status update. StopInteractive sits in finally so the agent is stopped even when an
        /// assertion fails.
        /// </summary>
        private JsonElement RunOnce()
        {
            var agent = new AgentService();
            agent.StartInteractive();
            try
            {
                Assert.True(_posts.TryTake(out var post, TimeSpan.FromSeconds(20)), "no status POST");
                Assert.Equal("/prisanex/stb_management/stb_status_update.php", post.Path);
                return JsonDocument.Parse(post.Body).RootElement;
            }
            finally
            {
                agent.StopInteractive();
            }
        }

        private void WaitForStatusFile()
        {
            // Polls at most 100 times, 100 ms apart, about 10 seconds in all, and then returns
            // quietly; if the file never appears, the caller's ReadAllText fails instead.
            for (int i = 0; i < 100 && !File.Exists(_statusPath); i++) Thread.Sleep(100);
        }

        [Fact]
        public void StatusReportIsPostedWithDeviceAndSnapshotAndWritten()
        {
            Environment.SetEnvironmentVariable("DEVICE_ID", "dev-1");
            var body = RunOnce();
            Assert.Equal("dev-1", body.GetProperty("device_id").GetString());
            Assert.Equal("tok-1", body.GetProperty("auth_token").GetString());
            // Only the presence of these fields is checked, not their values, since they come from
            // the test machine.
            foreach (var field in new[] { "cpu_usage", "memory_usage", "network_available", "power_status",
                         "disk_free_gb", "disk_free_percent", "brightness", "volume", "system_info_timestamp" })
                Assert.True(body.TryGetProperty(field, out _), field);
            WaitForStatusFile();
            var written = JsonDocument.Parse(File.ReadAllText(_statusPath)).RootElement;
            Assert.Equal("dev-1", written.GetProperty("device_id").GetString());
        }

        [Fact]
        public void DiskOfAMissingDriveIsUnknownNotFull()
        {
            // Assumes the machine has no drive Q. Both parts must be null, meaning unknown, rather
            // than zero free space.
            Assert.Equal(((double?)null, (double?)null), SystemInfoHelper.GetDiskFreeSpace("Q"));
        }

        [Fact]
        public void NothingIsPostedWithoutDeviceId()
        {
            // With DEVICE_ID cleared, a silent period of 4 seconds with no request and no status
            // file counts as a pass.
            Environment.SetEnvironmentVariable("DEVICE_ID", null);
            var agent = new AgentService();
            agent.StartInteractive();
            try
            {
                Assert.False(_posts.TryTake(out _, TimeSpan.FromSeconds(4)));
                Assert.False(File.Exists(_statusPath));
            }
            finally
            {
                agent.StopInteractive();
            }
        }

        [Fact]
        public void CommandQueueIsAppliedAndReportStillGoesOut()
        {
            Environment.SetEnvironmentVariable("DEVICE_ID", "dev-1");
            // Two commands are queued before the agent starts, so they are picked up on its first
            // run.
            File.WriteAllText(_queuePath, "[{\"command\":\"volume\",\"value\":40},{\"command\":\"brightness\",\"value\":70}]");
            var output = new StringWriter();
            var stdout = Console.Out;
            // Console output is redirected to capture the [CMD] lines and is restored in finally,
            // so later tests are not affected.
            Console.SetOut(output);
            try
            {
                var body = RunOnce();
                Assert.Equal("dev-1", body.GetProperty("device_id").GetString());
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("[CMD] Set volume: 40", output.ToString());
            Assert.Contains("[CMD] Set brightness: 70", output.ToString());
            // The agent is expected to delete the queue file after applying it.
            Assert.False(File.Exists(_queuePath), "command_queue.json was not consumed");
        }

        /// <summary>
        /// Closing the listener stops ServeAsync. The status file is left in place because the next
        /// constructor deletes it.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
            File.Delete(_queuePath);
            foreach (var v in new[] { "DEVICE_ID", "AUTH_TOKEN", "API_BASE_URL" })
                Environment.SetEnvironmentVariable(v, null);
        }
    }
}
