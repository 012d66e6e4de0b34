/*
 * Polls the server for remote commands on a thread-pool timer, runs each command in order, and
 * posts one result per command. A busy flag makes overlapping ticks return immediately, so a slow
 * poll or a 30-second reboot wait delays the next cycle rather than running two at once. Player
 * commands either go through IPlayerControl or are written to appsettings.json as last_command.
 * Volume, screenshot and log upload go through optional delegates and a reporter that the owner
 * sets. Poll responses also update StatusRecorder's registration and server-health state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// 遠隔操作（screen_commands.php）を 15 秒ごとに取得して順に実行し、結果を screen_command_result.php へ返す。
    /// stop / reboot などの Player 向けの指示は appsettings.json の last_command に書き、Player が読む。
    /// </summary>
    public sealed class ScreenCommandPoller : IDisposable
    {
        /// <summary>
        /// The 60-second timeout applies to both polls and result posts, and a result post can
        /// carry a base64 screenshot.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly AppSettings _settings;
        private readonly string _configPath;
        private readonly IPlayerControl _player;
        private Timer? _timer;
        /// <summary>
        /// Set to 1 while a poll is running. It is swapped with Interlocked so that only one poll
        /// proceeds at a time.
        /// </summary>
        private int _busy;

        /// <summary>
        /// Optional hooks. When a hook is unset, the matching command reports failure instead of
        /// throwing.
        /// </summary>
        public Func<int, bool>? SetVolume { get; set; }
        public Func<byte[]?>? CaptureScreen { get; set; }
        public DeviceLogReporter? LogReporter { get; set; }

        public ScreenCommandPoller(AppSettings settings, string configPath, IPlayerControl player)
        {
            _settings = settings;
            _configPath = configPath;
            _player = player;
        }

        public void Start()
        {
            // The first poll runs after 5 seconds and then every 15 seconds. PollAsync catches its
            // own exceptions.
            _timer = new Timer(async _ => await PollAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
        }

        private string BaseUrl => (_settings.ApiBaseUrl ?? "").Trim().TrimEnd('/');

        internal async Task PollAsync()
        {
            // Returns at once if another poll holds the flag. The finally block clears the flag.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                var url = $"{BaseUrl}/prisanex/device_api/screen_commands.php" +
                          $"?device_id={Uri.EscapeDataString(_settings.DeviceId)}&auth_token={Uri.EscapeDataString(_settings.AuthToken)}";
                using var res = await Http.GetAsync(url);
                var body = await res.Content.ReadAsStringAsync();
                // A 401 marks the device as unregistered and stops the poll. Other non-2xx
                // statuses leave the registration state unchanged.
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Log("WARN", "端末の認証に失敗（未登録）: " + body);
                    StatusRecorder.SetRegistered(false);
                    StatusRecorder.ServerError("screen_commands HTTP 401");
                    return;
                }
                if (!res.IsSuccessStatusCode)
                {
                    Log("WARN", $"遠隔操作の取得失敗 HTTP {(int)res.StatusCode}: {body}");
                    StatusRecorder.ServerError($"screen_commands HTTP {(int)res.StatusCode}");
                    return;
                }
                StatusRecorder.ServerOk();
                StatusRecorder.SetRegistered(true);

                using var doc = JsonDocument.Parse(body);
                // A missing commands field, or one that is not an array, means there is nothing to
                // do.
                if (!doc.RootElement.TryGetProperty("commands", out var cmds) || cmds.ValueKind != JsonValueKind.Array) return;
                foreach (var c in cmds.EnumerateArray())
                {
                    // A missing or non-integer command_id becomes 0. The command still runs and is
                    // reported with that id.
                    long id = c.TryGetProperty("command_id", out var idEl) && idEl.TryGetInt64(out var n) ? n : 0;
                    string command = c.TryGetProperty("command", out var cEl) ? (cEl.GetString() ?? "") : "";
                    // If value is absent, it stays a default JsonElement whose ValueKind is
                    // Undefined.
                    c.TryGetProperty("value", out var value);
                    // Commands run one after another, and each awaits its result post before the
                    // next command starts.
                    await RunAsync(id, command.Trim().ToLowerInvariant(), value);
                }
            }
            catch (Exception ex)
            {
                Log("WARN", "遠隔操作の取得エラー: " + ex.Message);
                StatusRecorder.ServerError(ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private async Task RunAsync(long id, string command, JsonElement value)
        {
            bool ok;
            string message;
            string? image = null;
            try
            {
                switch (command)
                {
                    case "start":
                        _player.StartPlayer();
                        // Recording start overwrites whatever last_command held before, such as an
                        // earlier stop.
                        WriteLastCommand(command, id);
                        (ok, message) = (true, "Player を起動");
                        break;
                    case "stop":
                        // stop is only recorded for the Player to read. No process is touched
                        // here.
                        WriteLastCommand(command, id);
                        (ok, message) = (true, "Player へ指示: " + command);
                        break;
                    case "reboot":
                        // Player は reboot で終了し、トレイが起動し直す。次の Player が同じ reboot で
                        // 終了し続けないよう、終了を見届けてから同じ command_id の start に置き換える。
                        WriteLastCommand(command, id);
                        // Blocks this poll for up to 30 seconds. ok reflects only whether the
                        // Player exited, and start is written either way.
                        ok = _player.WaitForPlayerExit(TimeSpan.FromSeconds(30));
                        WriteLastCommand("start", id);
                        message = ok ? "Player へ指示: reboot → start" : "Player が 30 秒以内に終了しない（start に置き換え）";
                        break;
                    case "restart":
                        // restart goes through IPlayerControl and does not touch last_command.
                        _player.RestartPlayer();
                        (ok, message) = (true, "Player を再起動");
                        break;
                    case "volume":
                        // Accepts both 50 and "50". Any other kind of value, or an unparsable
                        // string, throws and becomes an error result.
                        int percent = value.ValueKind == JsonValueKind.String ? int.Parse(value.GetString()!) : value.GetInt32();
                        ok = SetVolume?.Invoke(percent) ?? false;
                        message = ok ? $"音量を {percent} に設定" : "音量を設定できない";
                        break;
                    case "screenshot":
                        var png = CaptureScreen?.Invoke();
                        ok = png != null;
                        // The PNG is sent base64-encoded in the result's image_b64 field. All
                        // other commands send null there.
                        image = png == null ? null : Convert.ToBase64String(png);
                        message = ok ? $"画面を取得 ({png!.Length} bytes)" : "画面を取得できない";
                        break;
                    case "log_upload":
                        // Short-circuits to false when no reporter is set. Otherwise the command
                        // id is passed on to the upload.
                        ok = LogReporter != null && await LogReporter.UploadAsync("command", $"遠隔操作によるログ送信 (command_id={id})", null, id);
                        message = ok ? "ログを送信" : "ログを送信できない";
                        break;
                    default:
                        (ok, message) = (false, "未知のコマンド: " + command);
                        break;
                }
            }
            catch (Exception ex)
            {
                (ok, message) = (false, ex.Message);
            }

            // Every command, including failed and unknown ones, is logged, recorded and reported
            // back exactly once.
            Log(ok ? "INFO" : "WARN", $"遠隔操作 {command} (command_id={id}): {message}");
            StatusRecorder.Command($"{command}: {message}");
            await PostResultAsync(id, command, ok, message, image);
        }

        /// <summary>Player が読む last_command（JSON 形式。command_id で同じ指示の連続を区別する）。</summary>
        private void WriteLastCommand(string command, long id)
        {
            // The file is reloaded before each write, so other settings stay as they are on disk
            // and only LastCommand changes.
            var latest = AppSettings.Load(_configPath);
            // For example, reboot with id 42 is stored as {"command":"reboot","command_id":42}.
            latest.LastCommand = JsonSerializer.Serialize(new { command, command_id = id });
            latest.Save(_configPath);
        }

        private async Task PostResultAsync(long id, string command, bool ok, string message, string? image)
        {
            try
            {
                // Failures to post a result are only logged, and the result is not sent again.
                var json = JsonSerializer.Serialize(new
                {
                    device_id = _settings.DeviceId,
                    auth_token = _settings.AuthToken,
                    command_id = id,
                    command,
                    result = ok ? "ok" : "error",
                    message,
                    image_b64 = image,
                });
                using var res = await Http.PostAsync($"{BaseUrl}/prisanex/device_api/screen_command_result.php",
                    new StringContent(json, Encoding.UTF8, "application/json"));
                if (!res.IsSuccessStatusCode) Log("WARN", $"遠隔操作の結果送信失敗 HTTP {(int)res.StatusCode}");
            }
            catch (Exception ex)
            {
                Log("WARN", "遠隔操作の結果送信エラー: " + ex.Message);
            }
        }

        private static void Log(string level, string message)
        {
            try { File.AppendAllText("launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}][COMMAND] {message}\n"); } catch { }
        }

        public void Dispose()
        {
            // Stops future ticks. A poll that is already running continues to completion.
            _timer?.Dispose();
        }
    }
}
