/*
 * Serves as the entry point and dispatches on the first argument. No argument or --tray runs the
 * tray UI, --service hands off to the service, and the dev-* commands read or change the developer
 * override from a console. Loading settings falls back to defaults on error, so callers keep
 * running. StartHeartbeatRelay watches heartbeat.json and posts Player status to the server, at
 * most once every ten seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Signage_Launcher_PrisaNex
{
    internal static class Program
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private const string Usage =
            "使い方: Signage_Launcher_PrisaNex.exe [--tray | --service | dev-status | dev-enable [--reason TEXT] | dev-disable --hours N [--reason TEXT]]";

        [STAThread]
        public static int Main(string[] args)
        {
            // Falls back to the AppDomain base directory when the entry assembly location is
            // unavailable.
            string installRoot = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            // Matching is trimmed and case-insensitive, so "--TRAY" and " --tray " both select the
            // tray.
            string command = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
            switch (command)
            {
                case "":
                case "--tray":
                    // ログや状態ファイルはインストールフォルダからの相対パスで書く
                    Directory.SetCurrentDirectory(installRoot);
                    using (var tray = new LauncherTray(installRoot)) tray.Run();
                    return 0;
                case "--service":
                    LauncherService.Run(args, installRoot);
                    return 0;
                case "dev-status":
                    Console.WriteLine(LauncherDevOverrideManager.FormatStatus(new LauncherDevOverrideManager().Resolve()));
                    return 0;
                case "dev-enable":
                case "dev-disable":
                    // dev-enable and dev-disable share option parsing and the admin check.
                    return RunDevCommand(command, args);
                default:
                    Console.WriteLine(Usage);
                    // Unknown commands exit with 2, the same code that a bad --hours value
                    // returns.
                    return 2;
            }
        }

        private static int RunDevCommand(string command, string[] args)
        {
            string reason = OptionValue(args, "--reason") ?? "";
            int hours = 0;
            // For dev-disable, a missing, non-numeric, zero or negative --hours fails here.
            // dev-enable ignores --hours.
            if (command == "dev-disable" && !(int.TryParse(OptionValue(args, "--hours"), out hours) && hours > 0))
            {
                Console.WriteLine("--hours に 1 以上の時間数を指定してください");
                Console.WriteLine(Usage);
                return 2;
            }
            // Argument errors are reported before the admin check, so a bad --hours returns 2 even
            // without elevation.
            if (!LauncherDevOverrideManager.IsAdmin())
            {
                Console.WriteLine("管理者権限で実行してください");
                return 1;
            }
            var manager = new LauncherDevOverrideManager();
            var by = LauncherDevOverrideManager.CurrentOperator();
            var state = command == "dev-enable" ? manager.Enable(reason, by) : manager.DisableForHours(hours, reason, by);
            Console.WriteLine(LauncherDevOverrideManager.FormatStatus(state));
            return 0;
        }

        private static string? OptionValue(string[] args, string name)
        {
            // Returns the token that follows the option name. If the name is the last argument,
            // the result is null. For example, with ["dev-disable", "--hours", "3"], --hours is at
            // index 1, so "3" is returned.
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>設定が壊れていてもサービスのループを止めない。</summary>
        public static AppSettings LoadSettingsSafe(string path)
        {
            try
            {
                return AppSettings.Load(path);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "APPSETTINGS");
                // The failure goes to the error log and defaults are returned, so the caller never
                // sees the exception.
                return new AppSettings();
            }
        }

        /// <summary>
        /// Player が 30 秒ごとに書き換える heartbeat.json を見張り、変化するたびに（10 秒に 1 回まで）
        /// heartbeat.php へ Player の状態を送る。
        /// </summary>
        public static FileSystemWatcher StartHeartbeatRelay(string installRoot, AppSettings settings, string playerExe, string playerProcessName)
        {
            // The handler closure captures both variables. gate makes the check-and-set atomic
            // across watcher callbacks, which can overlap.
            var lastSentUtc = DateTime.MinValue;
            var gate = new object();
            var watcher = new FileSystemWatcher(installRoot, "heartbeat.json")
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
            };
            FileSystemEventHandler onChange = async (s, e) =>
            {
                lock (gate)
                {
                    // Throttle: the several events that one write can raise fall inside the
                    // ten-second window and are dropped. The timestamp is set before the send, so
                    // a failed post also blocks further sends for ten seconds.
                    if (DateTime.UtcNow - lastSentUtc < TimeSpan.FromSeconds(10)) return;
                    lastSentUtc = DateTime.UtcNow;
                }
                try
                {
                    // The version comes from the Player executable's file metadata and is empty if
                    // the file is absent.
                    string version = File.Exists(playerExe) ? (FileVersionInfo.GetVersionInfo(playerExe).FileVersion ?? "") : "";
                    var json = JsonSerializer.Serialize(new
                    {
                        device_id = settings.DeviceId,
                        auth_token = settings.AuthToken,
                        player_running = Process.GetProcessesByName(playerProcessName).Any(),
                        player_version = version,
                        sent_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    });
                    var url = (settings.ApiBaseUrl ?? "").Trim().TrimEnd('/') + "/prisanex/device_api/heartbeat.php";
                    using var res = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                    if (res.IsSuccessStatusCode)
                    {
                        StatusRecorder.ServerOk();
                        Log("INFO", "ハートビートを送信");
                    }
                    else
                    {
                        StatusRecorder.ServerError($"heartbeat HTTP {(int)res.StatusCode}");
                        Log("WARN", $"ハートビート送信失敗 HTTP {(int)res.StatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    StatusRecorder.ServerError(ex.Message);
                    Log("WARN", "ハートビート送信エラー: " + ex.Message);
                }
            };
            watcher.Changed += onChange;
            watcher.Created += onChange;
            // The caller owns the returned watcher and must keep it alive. Events stop once it is
            // disposed.
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private static void Log(string level, string message)
        {
            // Writes to the shared launcher.log, tagged HEARTBEAT.
            try { File.AppendAllText("launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}][HEARTBEAT] {message}\n"); } catch { }
        }
    }
}
