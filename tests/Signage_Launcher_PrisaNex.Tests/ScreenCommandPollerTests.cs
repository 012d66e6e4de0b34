/*
 * Runs ScreenCommandPoller against a FakeCms that serves a command list from screen_commands.php.
 * Each test sets the commands and calls PollAsync once. It then checks the settings file's
 * last_command, the auto-start flag and the results posted to screen_command_result.php. The
 * player process gets a random name so that RemotePlayerControl, built with that name, acts only
 * on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Signage_Launcher_PrisaNex.Tests
{
    public sealed class ScreenCommandPollerTests : IDisposable
    {
        private readonly FakeCms _cms = new FakeCms();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "prisanex-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;
        /// <summary>
        /// The random eight-character suffix keeps the process-name lookup from matching any other
        /// process.
        /// </summary>
        private readonly string _playerName = "pnx" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The store is rooted at the app base folder rather than _dir, so the flag it holds is not
        /// removed with _dir.
        /// </summary>
        private readonly PlayerAutoStartStateStore _autoStart = new PlayerAutoStartStateStore(AppDomain.CurrentDomain.BaseDirectory);
        private readonly ScreenCommandPoller _poller;

        public ScreenCommandPollerTests()
        {
            Directory.CreateDirectory(_dir);
            _config = Path.Combine(_dir, "appsettings.json");
            var settings = new AppSettings { ApiBaseUrl = _cms.BaseUrl, DeviceId = "dev-1", AuthToken = "tok-1" };
            settings.Save(_config);
            StatusRecorder.Init("service", settings);
            // サービスと同じ組み立て。音量と画面取得だけは端末の機能なので代わりを渡す
            _poller = new ScreenCommandPoller(settings, _config, new RemotePlayerControl(_playerName))
            {
                SetVolume = v => v <= 100,
                CaptureScreen = () => new byte[] { 1, 2, 3 },
            };
        }

        private void Commands(string json) =>
            _cms.Handler = (path, _) => path.Contains("screen_commands.php") ? FakeCms.Json(@"{""status"":""ok"",""commands"":" + json + "}") : null;

        /// <summary>
        /// Picks the posted result by command_id, since each command's result arrives as a separate
        /// request.
        /// </summary>
        private string Result(int id) => _cms.WaitFor("screen_command_result.php", e => e.GetProperty("command_id").GetInt32() == id)
            .GetProperty("result").GetString()!;

        // Player の代わり: /bin/sh の写しを固有の名前で動かし、last_command に reboot が入れば終わる
        private Process PlayerStandIn()
        {
            var exe = Path.Combine(_dir, _playerName);
            File.Copy("/bin/sh", exe);
            Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
            return Process.Start(exe, $"-c \"until grep -q reboot '{_config}'; do sleep 0.1; done\"")!;
        }

        [Fact]
        public void CommandsRunInOrderAndPostResults()
        {
            // Auto-start begins suppressed, so the start command can be seen clearing it.
            _autoStart.SetSuppressed(true, "manual_stop");
            // Commands run in list order, so stop then start leaves start as the last command.
            // Volume 30 passes SetVolume (30 ≤ 100), and screenshot gets the three bytes. The
            // unknown command gets an error result.
            Commands(@"[{""command_id"":41,""command"":""stop""},{""command_id"":42,""command"":""start""},
                {""command_id"":44,""command"":""volume"",""value"":30},{""command_id"":45,""command"":""screenshot""},
                {""command_id"":46,""command"":""dance""}]");
            _poller.PollAsync().GetAwaiter().GetResult();

            Assert.Equal(@"{""command"":""start"",""command_id"":42}", AppSettings.Load(_config).LastCommand);
            Assert.False(_autoStart.Get().suppressed);
            Assert.Equal(new[] { "ok", "ok", "ok", "ok", "error" }, new[] { Result(41), Result(42), Result(44), Result(45), Result(46) });
            // The bytes 1, 2, 3 encode in base64 as AQID.
            Assert.Equal("AQID", _cms.WaitFor("screen_command_result.php", e => e.GetProperty("command_id").GetInt32() == 45)
                .GetProperty("image_b64").GetString());
            // A successful poll marks the device as registered.
            Assert.True(StatusRecorder.Snapshot().registered);
        }

        [Fact]
        public void RebootLeavesStartWithTheSameIdOnceThePlayerHasEnded()
        {
            // HasExited is checked as soon as PollAsync returns, so the poll must wait until the
            // process has ended. It then rewrites last_command to start under the same id.
            using var player = PlayerStandIn();
            Commands(@"[{""command_id"":47,""command"":""reboot""}]");
            _poller.PollAsync().GetAwaiter().GetResult();

            Assert.True(player.HasExited); // reboot を読んで終わった
            Assert.Equal(@"{""command"":""start"",""command_id"":47}", AppSettings.Load(_config).LastCommand);
            Assert.Equal("ok", Result(47));
            // Reboot posts exactly one result, not one for the reboot and another for the start.
            Assert.Single(_cms.Requests, r => r.Path.EndsWith("screen_command_result.php"));
        }

        [Fact]
        public void RestartEndsTheRunningPlayer()
        {
            using var player = PlayerStandIn();
            Commands(@"[{""command_id"":43,""command"":""restart""}]");
            _poller.PollAsync().GetAwaiter().GetResult();

            // Restart must end the running process within 5 s.
            Assert.True(player.WaitForExit(5000));
            Assert.Equal("ok", Result(43));
        }

        [Fact]
        public void UnauthorizedMarksDeviceUnregistered()
        {
            // A 401 on the command list marks the device unregistered, and no command is recorded.
            _cms.Handler = (_, _) => FakeCms.Json(@"{""status"":""error"",""error"":""unauthorized""}", 401);
            _poller.PollAsync().GetAwaiter().GetResult();
            Assert.False(StatusRecorder.Snapshot().registered);
            Assert.Empty(AppSettings.Load(_config).LastCommand);
        }

        public void Dispose()
        {
            _poller.Dispose();
            _cms.Dispose();
            try { Directory.Delete(_dir, true); } catch { }
        }
    }
}
