/*
 * Drives LauncherTray against a FakeCms: registration with a company key, the supervise ticks that
 * start the player, and the status text. Each test writes appsettings.json aimed at the server
 * before creating the tray on the temp folder. Player launches are counted from started.txt. The
 * geoposition environment variable is set in the constructor and cleared in Dispose. The
 * registration test expects its first value as the latitude.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Signage_Launcher_PrisaNex.Tests
{
    public sealed class LauncherTrayTests : IDisposable
    {
        private readonly FakeCms _cms = new FakeCms();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "prisanex-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;
        private LauncherTray? _tray;

        public LauncherTrayTests()
        {
            Directory.CreateDirectory(_root);
            _config = Path.Combine(_root, "appsettings.json");
            Environment.SetEnvironmentVariable("PRISANEX_GEOPOSITION", "35.68,139.76,15");
        }

        private LauncherTray Tray(string deviceId = "", string token = "")
        {
            // ScreenX is set to 5 so the registration test can confirm that saving keeps fields
            // the server did not send.
            new AppSettings { ApiBaseUrl = _cms.BaseUrl, DeviceId = deviceId, AuthToken = token, ScreenX = 5 }.Save(_config);
            return _tray = new LauncherTray(_root);
        }

        // Player の代わりに短く生きて終わるプロセス（起動のたびに started.txt に 1 行書く）
        private void PlayerStandIn(int exitCode)
        {
            var exe = Path.Combine(_root, "Signage_Player_PrisaNex.exe");
            // The script needs sh and chmod to run. It sleeps two seconds, long enough for a later
            // tick to find it still running, then exits with the given code.
            File.WriteAllText(exe, $"#!/bin/sh\necho x >> started.txt\nsleep 2\nexit {exitCode}\n");
            Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        }

        private int Starts() => File.Exists(Path.Combine(_root, "started.txt")) ? File.ReadAllLines(Path.Combine(_root, "started.txt")).Length : 0;

        [Fact]
        public void RegistrationWithGoodKeySavesTokenAndDeviceId()
        {
            _cms.Handler = (path, _) => FakeCms.Json(@"{""status"":""ok"",""device_id"":""dev-42"",""auth_token"":""tok-new""}");
            // The key is padded with spaces, and the request must carry it trimmed.
            var (ok, _) = Tray().RegisterAsync(" key-1 ").GetAwaiter().GetResult();

            Assert.True(ok);
            var sent = _cms.WaitFor("/prisanex/device_api/approve.php");
            Assert.Equal("key-1", sent.GetProperty("company_auth_key").GetString());
            Assert.Equal(35.68, sent.GetProperty("latitude").GetDouble());
            var saved = AppSettings.Load(_config);
            // Device id and token come from the reply, and the key is saved trimmed. ScreenX
            // survives from the file written before the tray was made.
            Assert.Equal(("dev-42", "tok-new", "key-1", "承認済", 5), (saved.DeviceId, saved.AuthToken, saved.CompanyAuthKey, saved.Status, saved.ScreenX));
        }

        [Fact]
        public void RegistrationWithWrongKeyLeavesDeviceUnregistered()
        {
            // A 403 reply with an error code, which the returned message must carry.
            _cms.Handler = (path, _) => FakeCms.Json(@"{""status"":""error"",""error"":""invalid_company_auth_key""}", 403);
            var (ok, message) = Tray().RegisterAsync("bad").GetAwaiter().GetResult();

            Assert.False(ok);
            Assert.Contains("invalid_company_auth_key", message);
            var saved = AppSettings.Load(_config);
            // After the failure the token stays empty and the status keeps its unregistered text.
            Assert.Equal(("", "未申請"), (saved.AuthToken, saved.Status));
        }

        [Fact]
        public void RegistrationWithEmptyKeySendsNothing()
        {
            // A key of only spaces is rejected before any request is made, so the server queue
            // stays empty.
            var (ok, _) = Tray().RegisterAsync("  ").GetAwaiter().GetResult();
            Assert.False(ok);
            Assert.Empty(_cms.Requests);
        }

        [Fact]
        public void CrashedPlayerIsStartedAgainAndReportedAsCrash()
        {
            PlayerStandIn(exitCode: 3);
            var tray = Tray("dev-1", "tok-1");
            // The first tick launches the script, and the second finds it still sleeping. After 3
            // s the script has exited with code 3, so the third tick launches it again, giving two
            // lines in started.txt.
            tray.SuperviseTick();
            Thread.Sleep(500);
            tray.SuperviseTick(); // 起動中を確認
            Thread.Sleep(3000);
            tray.SuperviseTick(); // 終了を検知して起動し直す
            Thread.Sleep(500);

            Assert.Equal(2, Starts());
            // The exit is reported as a log upload of kind crash that carries the exit code.
            var upload = _cms.WaitFor("device_log_upload.php", null, 20);
            Assert.Equal("crash", upload.GetProperty("kind").GetString());
            Assert.Equal(3, upload.GetProperty("exit_code").GetInt32());
        }

        [Fact]
        public void SuppressedPlayerIsNotStarted()
        {
            PlayerStandIn(exitCode: 0);
            // The suppressed flag is written to the tray folder before the tray is created, so the
            // first tick must not launch anything.
            new PlayerAutoStartStateStore(_root).SetSuppressed(true, "manual_stop");
            Tray().SuperviseTick();
            Thread.Sleep(500);
            Assert.Equal(0, Starts());
        }

        [Fact]
        public void StatusTextCarriesWhatTheServiceWrote()
        {
            // Init and Deploy record status that LauncherStatus.TryRead reads back, tagged with
            // the service mode.
            StatusRecorder.Init("service", new AppSettings { DeviceId = "dev-77", AuthToken = "t" });
            var deploy = "配信 9 完了 " + Guid.NewGuid().ToString("N");
            StatusRecorder.Deploy(deploy);
            // Waits up to 5 s (50 × 100 ms) for the unique deploy text to appear in the status.
            for (int i = 0; i < 50 && LauncherStatus.TryRead()?.deploy_last != deploy; i++) Thread.Sleep(100);

            var text = LauncherTray.StatusText();
            Assert.Contains("端末ID: dev-77", text);
            Assert.Contains(deploy, text);
            Assert.Contains("モード: service", text);
        }

        public void Dispose()
        {
            _tray?.Dispose();
            _cms.Dispose();
            Environment.SetEnvironmentVariable("PRISANEX_GEOPOSITION", null);
            try { Directory.Delete(_root, true); } catch { }
        }
    }
}
