/*
 * Checks launcher pieces one at a time against a FakeCms and a temporary folder. Each test drives
 * one public entry point, then inspects what reached the server or what was left on disk. xUnit
 * creates a new instance for every test, so each test gets its own server, its own folder and
 * settings aimed at that server. Dispose closes the server and deletes the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Signage_Launcher_PrisaNex.Tests
{
    public sealed class LauncherPartsTests : IDisposable
    {
        private readonly FakeCms _cms = new FakeCms();
        /// <summary>
        /// The GUID-named folder under the temp path keeps test instances from sharing files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "prisanex-" + Guid.NewGuid().ToString("N"));
        private readonly AppSettings _settings;

        public LauncherPartsTests()
        {
            Directory.CreateDirectory(_root);
            _settings = new AppSettings { ApiBaseUrl = _cms.BaseUrl, DeviceId = "dev-1", AuthToken = "tok-1" };
        }

        [Fact]
        public void HeartbeatFileChangePostsOneHeartbeat()
        {
            // The player path does not exist and the process name matches nothing. So the
            // heartbeat must report the player as not running, with an empty version.
            using var watcher = Program.StartHeartbeatRelay(_root, _settings, Path.Combine(_root, "Player.exe"), "no-such-player");
            File.WriteAllText(Path.Combine(_root, "heartbeat.json"), "{}");
            var hb = _cms.WaitFor("heartbeat.php", null, 20);
            // A second change follows soon after the first. The count check two seconds later
            // shows the relay posts only one heartbeat for both changes.
            File.WriteAllText(Path.Combine(_root, "heartbeat.json"), "{\"again\":1}");
            Thread.Sleep(2000);
            Assert.Equal(1, _cms.Count("heartbeat.php"));
            Assert.Equal("dev-1", hb.GetProperty("device_id").GetString());
            Assert.False(hb.GetProperty("player_running").GetBoolean());
            Assert.Equal("", hb.GetProperty("player_version").GetString());
        }

        [Fact]
        public void LogUploadRedactsTokensAndMovesSentCrashDumps()
        {
            // The log holds a token assignment and the crash file holds a password field, so the
            // upload can be checked for redaction of both.
            File.WriteAllText(Path.Combine(_root, "launcher.log"), "start auth_token=secret-1 ok\n");
            Directory.CreateDirectory(Path.Combine(_root, "crash"));
            File.WriteAllText(Path.Combine(_root, "crash", "crash_1.json"), "{\"password\":\"hunter2\"}");

            // UploadAsync is waited on synchronously. It must return true when the server gives
            // its default reply.
            Assert.True(new DeviceLogReporter(_settings, _root).UploadAsync("command", "test", null, 7).GetAwaiter().GetResult());

            var body = _cms.WaitFor("device_log_upload.php");
            Assert.Equal("tok-1", body.GetProperty("company_auth_key").GetString());
            string logs;
            // The logs arrive as base64 of a gzip stream. Inside is a JSON object whose files map
            // relative paths, with forward slashes, to their contents.
            using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(body.GetProperty("logs_b64").GetString()!)), CompressionMode.Decompress))
            using (var r = new StreamReader(gz, Encoding.UTF8)) logs = r.ReadToEnd();
            var files = JsonDocument.Parse(logs).RootElement.GetProperty("files");
            Assert.Equal("start auth_token=*** ok\n", files.GetProperty("launcher.log").GetString());
            Assert.DoesNotContain("hunter2", files.GetProperty("crash/crash_1.json").GetString());
            // A crash file that was sent is moved into crash/sent, not deleted.
            Assert.True(File.Exists(Path.Combine(_root, "crash", "sent", "crash_1.json")));
            Assert.False(File.Exists(Path.Combine(_root, "crash", "crash_1.json")));
        }

        [Fact]
        public void BrokenSettingsFallBackToBakWithLegacyHostMigrated()
        {
            var path = Path.Combine(_root, "appsettings.json");
            // The backup still uses the old ApiBaseUrl host. Loading must replace it with
            // DefaultApiBaseUrl while keeping device_id.
            File.WriteAllText(path + ".bak", "{\"ApiBaseUrl\":\"https://legacy-cms.example/x\",\"device_id\":\"dev-9\"}");
            // The main file is not valid JSON, which forces the fallback to the backup.
            File.WriteAllText(path, "{ broken");
            var loaded = AppSettings.Load(path);
            Assert.Equal("dev-9", loaded.DeviceId);
            Assert.Equal(AppSettings.DefaultApiBaseUrl, loaded.ApiBaseUrl);
            // The recovered settings are written back to the main path.
            Assert.Contains("dev-9", File.ReadAllText(path));
        }

        /// <summary>
        /// A playlist given as a single object yields no items. In an array only the top-level
        /// objects survive: the nested array and the string are dropped, leaving b.png. In both
        /// cases device_id still loads.
        /// </summary>
        [Theory]
        [InlineData("{\"file\":\"a.png\"}", "")]
        [InlineData("[[{\"file\":\"a.png\"}],\"x\",{\"file\":\"b.png\"}]", "b.png")]
        public void PlaylistKeepsOnlyItsObjectsAndTheRestOfTheSettingsLoads(string playlist, string files)
        {
            var path = Path.Combine(_root, "appsettings.json");
            File.WriteAllText(path, "{\"device_id\":\"dev-9\",\"playlist\":" + playlist + "}");
            var loaded = AppSettings.Load(path);
            Assert.Equal("dev-9", loaded.DeviceId);
            Assert.Equal(files, string.Join(",", loaded.Playlist.Select(p => p.File)));
        }

        /// <summary>
        /// Two entries are refused: one whose path climbs out of the target folder, and one with an
        /// executable file name. index.html is added so that the rest of the package looks normal.
        /// </summary>
        [Theory]
        [InlineData("../evil.html")]
        [InlineData("run.exe")]
        public void UnsafeZipIsRefusedAndLeavesNoFolder(string entry)
        {
            var zipPath = Path.Combine(_root, "pkg.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("index.html").Open())) w.Write("<html></html>");
                using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("x");
            }
            Assert.Throws<InvalidDataException>(() => HtmlPackageStore.EnsureExtracted(_root, zipPath));
            // GetFileSystemEntries throws if the folder is missing. So after the refusal the
            // content root must exist and be empty, with no partly extracted files left behind.
            Assert.Empty(Directory.GetFileSystemEntries(HtmlPackageStore.ContentRoot(_root)));
        }

        [Fact]
        public void DevDisableThenStatusShowsModeAndRemaining()
        {
            // Main writes to Console.Out, so the output is captured here and the original writer
            // is restored in finally.
            var stdout = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Zero hours is rejected with exit code 2. The next call sets a three-hour disable
                // with a reason. The buffer is then cleared so that only the dev-status output is
                // checked.
                Assert.Equal(2, Program.Main(new[] { "dev-disable", "--hours", "0" }));
                Assert.Equal(0, Program.Main(new[] { "dev-disable", "--hours", "3", "--reason", "保守" }));
                output.GetStringBuilder().Clear();
                Assert.Equal(0, Program.Main(new[] { "dev-status" }));
            }
            finally
            {
                Console.SetOut(stdout);
                // The override is turned back on so the disabled state set by this test does not
                // remain after it.
                new LauncherDevOverrideManager().Enable("test end", "test");
            }
            Assert.Contains("mode: dev-disabled", output.ToString());
            // The remaining time may already have dropped below three hours when status runs, so
            // both forms are accepted.
            Assert.Matches(@"remaining: 2h 59m|remaining: 3h 0m", output.ToString());
            Assert.Contains("reason: 保守", output.ToString());
        }

        public void Dispose()
        {
            _cms.Dispose();
            // Deletion errors are ignored so that a file still held open does not fail the test.
            try { Directory.Delete(_root, true); } catch { }
        }
    }
}
