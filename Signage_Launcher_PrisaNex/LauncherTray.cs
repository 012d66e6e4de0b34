/*
 * Runs the tray side in the logged-on user's session. The constructor wires Player, health-monitor
 * and Agent managers to paths under the install root, and Run starts the Agent, builds the tray
 * menu, then blocks in the WinForms message loop. A five-second UI timer calls SuperviseTick,
 * which keeps the Player running according to its auto-start policy. When no auth token is stored,
 * a one-shot timer opens the registration dialog once the loop is running. A successful
 * registration writes the returned device ID and token into both the in-memory settings and a
 * freshly loaded appsettings.json.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// トレイ（ログオン中ユーザーのセッション）。端末登録、状態表示、Player の起動と監視、Agent の起動を受け持つ。
    /// サーバー処理はサービス側が行い、状態は service.json で受け取る。
    /// </summary>
    internal sealed class LauncherTray : IDisposable
    {
        /// <summary>
        /// The 30-second timeout bounds how long the awaiting registration handler can wait for the
        /// approve endpoint.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string _configPath;
        private readonly AppSettings _settings;
        private readonly PlayerProcessManager _player;
        private readonly PlayerHealthMonitor _monitor;
        private readonly AgentProcessManager _agent;
        private NotifyIcon? _icon;

        public LauncherTray(string installRoot)
        {
            _configPath = Path.Combine(installRoot, "appsettings.json");
            // LoadSettingsSafe returns defaults for a broken file, so the tray still starts, and
            // the empty token then triggers registration.
            _settings = Program.LoadSettingsSafe(_configPath);
            _player = new PlayerProcessManager(Path.Combine(installRoot, "Signage_Player_PrisaNex.exe"),
                new PlayerAutoStartStateStore(installRoot));
            // 登録で _settings にトークンが入れば、ログ送信もそれを使う
            _monitor = new PlayerHealthMonitor(installRoot, _player, new DeviceLogReporter(_settings, installRoot));
            _agent = new AgentProcessManager(Path.Combine(installRoot, "agent", "SignageAgentPrisaNex.exe"),
                Path.Combine(installRoot, "agent"));
        }

        public void Run()
        {
            // The Agent is started before the message loop and is stopped again only in Dispose,
            // after the loop ends.
            _agent.StartAgent();

            var menu = new ContextMenuStrip();
            // Handlers run on the UI thread, and the async lambda lets the HTTP call be awaited
            // without freezing the tray.
            menu.Items.Add("端末登録...", null, async (s, e) => await ShowRegistrationAsync());
            menu.Items.Add("状態...", null, (s, e) => MessageBox.Show(StatusText(), "PrisaNex Signage 状態"));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Player 起動", null, (s, e) => _player.StartPlayer());
            menu.Items.Add("Player 停止", null, (s, e) => _player.StopPlayerWithSuppression("tray_stop"));
            menu.Items.Add("Player 再起動", null, (s, e) => _player.RestartPlayer());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("終了", null, (s, e) => Exit());
            _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "PrisaNex Signage", ContextMenuStrip = menu, Visible = true };

            // A System.Windows.Forms.Timer ticks on the UI thread, so SuperviseTick never runs at
            // the same time as a menu handler.
            var timer = new Timer { Interval = 5000 };
            timer.Tick += (s, e) => SuperviseTick();
            timer.Start();

            // An empty token means the device has not been registered yet.
            if (string.IsNullOrWhiteSpace(_settings.AuthToken))
            {
                // The dialog is deferred by 500 ms so that it opens after Application.Run has
                // started the message loop. The timer is stopped before the await, so the tick
                // fires only once.
                var startup = new Timer { Interval = 500 };
                startup.Tick += async (s, e) => { startup.Stop(); await ShowRegistrationAsync(); };
                startup.Start();
            }

            Log("INFO", "トレイ開始");
            // Blocks until Exit calls Application.Exit. The caller's using block then runs
            // Dispose.
            Application.Run();
        }

        /// <summary>Player を方針どおりに起動し続ける（抑止中は起動しない、想定外の終了は通知）。</summary>
        internal void SuperviseTick()
        {
            // Exceptions are logged and not rethrown, so one failed check does not stop the
            // timer-driven supervision.
            try { _player.EnsurePlayerRunningWithPolicy(); }
            catch (Exception ex) { Log("WARN", "Player 監視エラー: " + ex.Message); }
        }

        private async Task ShowRegistrationAsync()
        {
            using var dialog = new AuthKeyDialog();
            // Cancelling skips registration entirely, and no message is shown.
            if (dialog.ShowDialog() != DialogResult.OK) return;
            var (ok, message) = await RegisterAsync(dialog.AuthKey);
            MessageBox.Show(message, "端末登録", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>会社認証キーで端末を申請し、承認されたら appsettings.json に保存する。</summary>
        internal async Task<(bool ok, string message)> RegisterAsync(string companyAuthKey)
        {
            // A blank key returns before any GPS lookup or HTTP request is made.
            if (string.IsNullOrWhiteSpace(companyAuthKey))
            {
                return (false, "会社認証キーが入力されていないため申請しません");
            }
            try
            {
                var (latitude, longitude) = await GpsHelper.GetGpsAsync();
                var json = JsonSerializer.Serialize(new
                {
                    company_auth_key = companyAuthKey.Trim(),
                    device_id = _settings.DeviceId ?? "",
                    latitude,
                    longitude,
                });
                // The trailing slash is trimmed, so a path that starts with a slash is joined
                // without a doubled slash.
                var url = (_settings.ApiBaseUrl ?? "").Trim().TrimEnd('/') + _settings.ApprovePath;
                using var res = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                var body = await res.Content.ReadAsStringAsync();
                // The body is parsed before the status is checked, so a non-JSON error body throws
                // and is reported through the catch block rather than as an HTTP failure.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A missing property reads as an empty string. GetString throws if the property is
                // present but is not a string, and that also lands in the catch block.
                string Get(string name) => root.TryGetProperty(name, out var v) ? (v.GetString() ?? "") : "";
                // Success requires both a 2xx status and a status field equal to "ok".
                if (!res.IsSuccessStatusCode || Get("status") != "ok")
                {
                    Log("WARN", $"端末登録失敗 HTTP {(int)res.StatusCode}: {body}");
                    return (false, $"端末登録に失敗しました: {Get("error")} (HTTP {(int)res.StatusCode})");
                }

                // The file is reloaded before saving, so settings on disk are kept and only the
                // four registration fields change. _settings is updated in the same statements, so
                // the log reporter that holds it sees the new token.
                var latest = AppSettings.Load(_configPath);
                latest.DeviceId = _settings.DeviceId = Get("device_id");
                latest.CompanyAuthKey = _settings.CompanyAuthKey = companyAuthKey.Trim();
                latest.AuthToken = _settings.AuthToken = Get("auth_token");
                latest.Status = _settings.Status = "承認済";
                latest.Save(_configPath);
                Log("INFO", "端末登録完了 device_id=" + latest.DeviceId);
                return (true, $"端末を登録しました（端末ID: {latest.DeviceId}）");
            }
            catch (Exception ex)
            {
                Log("WARN", "端末登録エラー: " + ex.Message);
                return (false, "端末登録に失敗しました: " + ex.Message);
            }
        }

        /// <summary>サービスが書いた状態と開発用設定。</summary>
        internal static string StatusText()
        {
            // A null result is shown as the service not running.
            var st = LauncherStatus.TryRead();
            var service = st == null
                ? "サービスが動いていません（状態ファイルなし）"
                : $"モード: {st.mode} {st.version}（更新 {st.updated_at}）\n" +
                  $"端末ID: {st.device_id}\n" +
                  $"登録: {(st.registered ? "登録済" : "未登録")}\n" +
                  $"サーバー最終成功: {st.server_last_ok_at}\n" +
                  $"サーバー最終エラー: {st.server_last_error_at} {st.server_last_error}\n" +
                  $"最終配信: {st.deploy_last_at} {st.deploy_last}\n" +
                  $"最終遠隔操作: {st.command_last_at} {st.command_last}\n" +
                  $"トレイ起動エラー: {st.tray_last_error}";
            // A new override manager is resolved on every call, so the dialog shows the developer
            // setting as it currently stands.
            return service + "\n\n[開発用設定]\n" + LauncherDevOverrideManager.FormatStatus(new LauncherDevOverrideManager().Resolve());
        }

        private void Exit()
        {
            Log("INFO", "トレイ終了");
            Application.Exit();
        }

        public void Dispose()
        {
            // Runs after Application.Run returns. Hiding the icon removes it from the notification
            // area.
            _monitor.Dispose();
            _agent.StopAgent();
            if (_icon != null) _icon.Visible = false;
        }

        private static void Log(string level, string message)
        {
            // The relative path resolves into the install folder because Main makes that folder
            // the current directory before it creates the tray. Write failures are swallowed.
            try { File.AppendAllText("launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}][TRAY] {message}\n"); } catch { }
        }
    }
}
