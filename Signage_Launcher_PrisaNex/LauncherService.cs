/*
 * Runs the launcher as a Windows service whose background worker wakes every 10 seconds until
 * stopped. Each pass makes sure a tray instance of this executable runs in the active user
 * session, and once the settings file yields a device id and token it starts the heartbeat relay,
 * deploy job service and screen command poller, after which the non-null poller stops further
 * start attempts. On shutdown those three are disposed or stopped. LauncherStatus is the JSON
 * status record under the machine-wide program data folder that the tray reads.
 */
using System;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// Signage Service 本体（Windows サービス）。
    ///
    /// 方針メモ：
    ///   トレイ UI はログオンセッションに結び付くため、サービスはアクティブセッションに
    ///   トレイを起動して生かし続ける。端末紐付け後は配信の取得・遠隔操作・ハートビートを動かす。
    /// </summary>
    internal static class LauncherService
    {
        /// <summary>
        /// Blocks until the host stops; the service registers under the name given here.
        /// </summary>
        public static void Run(string[] args, string installRoot)
        {
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(o => o.ServiceName = "PrisaNexSignageService")
                .ConfigureServices(s => s.AddHostedService(_ => new LauncherServiceWorker(installRoot)))
                .Build()
                .Run();
        }
    }

    internal sealed class LauncherServiceWorker : BackgroundService
    {
        private readonly string _installRoot;
        private readonly string _configPath;
        private readonly string _launcherExe;
        private readonly string _playerExe;
        private readonly string _playerProcessName;
        private DeployJobService? _deploy;
        private ScreenCommandPoller? _poller;
        private FileSystemWatcher? _heartbeat;
        /// <summary>
        /// MinValue means the first tray start is never throttled.
        /// </summary>
        private DateTime _lastTrayStartUtc = DateTime.MinValue;

        public LauncherServiceWorker(string installRoot)
        {
            _installRoot = installRoot;
            _configPath = Path.Combine(installRoot, "appsettings.json");
            _launcherExe = Environment.ProcessPath ?? Path.Combine(installRoot, "Signage_Launcher_PrisaNex.exe");
            _playerExe = Path.Combine(installRoot, "Signage_Player_PrisaNex.exe");
            _playerProcessName = Path.GetFileNameWithoutExtension(_playerExe);
        }

        private static void Log(string level, string msg)
        {
            try { File.AppendAllText("launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}][SERVICE] {msg}\n"); }
            catch { }
        }

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            // Relative log file names used by this worker then resolve under the install root; a
            // failure is ignored.
            try { Directory.SetCurrentDirectory(_installRoot); } catch { }
            Log("INFO", "サービス開始");
            var settings = Program.LoadSettingsSafe(_configPath);
            StatusRecorder.Init("service", settings);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    EnsureTrayRunning();

                    // appsettings.json が届いた後にサーバー処理を開始する
                    //（端末紐付け前に空の settings で叩かない）
                    if (_poller == null)
                    {
                        // Reloaded on every pass until registered, so a settings file that arrives
                        // later is picked up without restarting the service.
                        settings = Program.LoadSettingsSafe(_configPath);
                        if (!string.IsNullOrWhiteSpace(settings.DeviceId) &&
                            !string.IsNullOrWhiteSpace(settings.AuthToken))
                        {
                            StartServerWork(settings);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("ERROR", ex.Message);
                }

                // The delay throws when the service stops, and the break leads to the shutdown
                // steps below.
                try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
                catch (OperationCanceledException) { break; }
            }

            try { _poller?.Dispose(); } catch { }
            try { _deploy?.Stop(); } catch { }
            try { _heartbeat?.Dispose(); } catch { }
            Log("INFO", "サービス停止");
        }

        private void StartServerWork(AppSettings settings)
        {
            StatusRecorder.Init("service", settings);

            _heartbeat = Program.StartHeartbeatRelay(_installRoot, settings, _playerExe, _playerProcessName);

            _deploy = new DeployJobService(settings, _configPath);
            // The poller gets the player control delegates and a DeviceLogReporter built from the
            // same settings object.
            _poller = new ScreenCommandPoller(settings, _configPath, new RemotePlayerControl(_playerProcessName))
            {
                SetVolume = RemotePlayerControl.SetVolume,
                CaptureScreen = RemotePlayerControl.CaptureScreen,
                LogReporter = new DeviceLogReporter(settings, _installRoot),
            };
            _poller.Start();

            Log("INFO", "配信の取得・遠隔操作・ハートビートを開始");
        }

        private void EnsureTrayRunning()
        {
            // Session 0 is the non-interactive services session, so no tray is started there.
            uint? sid = SessionLauncher.ActiveSessionId();
            // 取得失敗またはセッション 0 は対象外
            if (sid == null || sid.GetValueOrDefault() == 0)
            {
                return; // 無人（ログオン前）
            }

            // Matches by process name within that session only, so a tray in another user's
            // session does not count.
            if (SessionLauncher.IsRunningInSession(Path.GetFileNameWithoutExtension(_launcherExe), sid.Value))
            {
                return;
            }

            // 意図的に開発停止中の場合はサービスが勝手に戻さない
            if (IsAutoRestartSuppressed())
            {
                return;
            }

            // 短時間に起動しない（ログオン直後の競合対策）
            if (DateTime.UtcNow - _lastTrayStartUtc < TimeSpan.FromSeconds(30))
            {
                return;
            }
            _lastTrayStartUtc = DateTime.UtcNow;

            if (SessionLauncher.StartInActiveSession(_launcherExe, "--tray", _installRoot, out var err))
            {
                Log("INFO", $"トレイを起動 session={sid}");
            }
            else if (!err.StartsWith("no_logged_on_user"))
            {
                Log("WARN", "トレイを起動できない: " + err);
                StatusRecorder.TrayError(err);
            }
        }

        /// <summary>
        /// Only reads the state and never saves it; an expired or expiry-less dev-disabled state
        /// returns false.
        /// </summary>
        private static bool IsAutoRestartSuppressed()
        {
            try
            {
                var state = new LauncherDevOverrideManager().Load();
                return (state.Mode ?? "enabled").Trim().ToLowerInvariant() == "dev-disabled"
                    && state.ExpiresAtUtc != null
                    && DateTime.UtcNow < state.ExpiresAtUtc.Value;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Launcher プロセスの状態（トレイ UI の表示用）。
    /// 書き込み側はサービス、読み取り側はトレイという 2 プロセス間の受け渡しなので
    /// JSON ファイルを使う。取得に失敗しても動作に影響させない（表示専用）。
    /// </summary>
    public sealed class LauncherStatus
    {
        /// <summary>
        /// Machine-wide folder, so the service and the tray in a user session resolve the same
        /// path.
        /// </summary>
        public static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrisaNex", "status");

        public static string FilePath => Path.Combine(Dir, "service.json");

        /// <summary>
        /// Lowercase property names match the JSON keys as written, so default serializer options
        /// are enough.
        /// </summary>
        public string updated_at { get; set; } = "";
        public string mode { get; set; } = ""; // service / tray
        public string version { get; set; } = "";
        public string device_id { get; set; } = "";
        public string server_last_ok_at { get; set; } = "";
        public string server_last_error_at { get; set; } = "";
        public string server_last_error { get; set; } = "";
        public string deploy_last_at { get; set; } = "";
        public string deploy_last { get; set; } = "";
        public string command_last_at { get; set; } = "";
        public string command_last { get; set; } = "";
        public bool registered { get; set; }
        public string tray_last_error { get; set; } = "";

        /// <summary>
        /// Returns null when the file is missing, locked beyond the allowed sharing or not valid
        /// JSON.
        /// </summary>
        public static LauncherStatus? TryRead()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // 書き込み中でも開けるよう共有を広く許可する
                using var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                return System.Text.Json.JsonSerializer.Deserialize<LauncherStatus>(fs);
            }
            catch { return null; }
        }
    }
}
