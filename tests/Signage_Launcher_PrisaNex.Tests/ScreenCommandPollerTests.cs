using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Signage_Launcher_PrisaNex.Tests
{
    public sealed class ScreenCommandPollerTests : IDisposable
    {
        private sealed class FakePlayer : IPlayerControl
        {
            public readonly List<string> Calls = new List<string>();
            public void StartPlayer() => Calls.Add("start");
            public void RestartPlayer() => Calls.Add("restart");
        }

        private readonly FakeCms _cms = new FakeCms();
        private readonly string _config = Path.Combine(Path.GetTempPath(), "prisanex-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly FakePlayer _player = new FakePlayer();
        private readonly ScreenCommandPoller _poller;

        public ScreenCommandPollerTests()
        {
            var settings = new AppSettings { ApiBaseUrl = _cms.BaseUrl, DeviceId = "dev-1", AuthToken = "tok-1" };
            settings.Save(_config);
            StatusRecorder.Init("service", settings);
            _poller = new ScreenCommandPoller(settings, _config, _player)
            {
                SetVolume = v => v <= 100,
                CaptureScreen = () => new byte[] { 1, 2, 3 },
            };
        }

        [Fact]
        public void CommandsRunInOrderAndPostResults()
        {
            _cms.Handler = (path, _) => path.Contains("screen_commands.php")
                ? FakeCms.Json(@"{""status"":""ok"",""commands"":[{""command_id"":41,""command"":""stop""},
                    {""command_id"":42,""command"":""start""},{""command_id"":43,""command"":""restart""},
                    {""command_id"":44,""command"":""volume"",""value"":30},{""command_id"":45,""command"":""screenshot""},
                    {""command_id"":46,""command"":""dance""}]}")
                : null;
            _poller.PollAsync().GetAwaiter().GetResult();

            Assert.Equal(new[] { "start", "restart" }, _player.Calls);
            Assert.Equal(@"{""command"":""start"",""command_id"":42}", AppSettings.Load(_config).LastCommand);
            string Result(int id) => _cms.WaitFor("screen_command_result.php", e => e.GetProperty("command_id").GetInt32() == id)
                .GetProperty("result").GetString()!;
            Assert.Equal(new[] { "ok", "ok", "ok", "ok", "ok", "error" }, new[] { Result(41), Result(42), Result(43), Result(44), Result(45), Result(46) });
            Assert.Equal("AQID", _cms.WaitFor("screen_command_result.php", e => e.GetProperty("command_id").GetInt32() == 45)
                .GetProperty("image_b64").GetString());
            Assert.True(StatusRecorder.Snapshot().registered);
        }

        [Fact]
        public void UnauthorizedMarksDeviceUnregistered()
        {
            _cms.Handler = (_, _) => FakeCms.Json(@"{""status"":""error"",""error"":""unauthorized""}", 401);
            _poller.PollAsync().GetAwaiter().GetResult();
            Assert.False(StatusRecorder.Snapshot().registered);
            Assert.Empty(_player.Calls);
        }

        public void Dispose()
        {
            _poller.Dispose();
            _cms.Dispose();
            File.Delete(_config);
            File.Delete(_config + ".bak");
        }
    }
}
