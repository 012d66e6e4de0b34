/*
 * Hosts one HTML tile in a WPF WebView2 control and connects the page to the native player.
 * StartAsync gets the shared browser environment, turns off browser features, maps the content
 * folder to a virtual HTTPS host and opens the entry page. Messages from the page arrive in
 * OnWebMessage, which raises events for the player or starts HTTP calls to the device API. Those
 * calls read credentials from the settings delegate each time they run. Lottery replies go back to
 * the page on the UI dispatcher. Dispose detaches the message handler and disposes the control,
 * after which posting does nothing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

// HTML タイル: HTML タイル 1 つにつき WebView2 を 1 つ。全タイルが、インストールフォルダ配下の
// 共通 UserDataFolder を使う 1 つの WebView2 環境を共有する。
//
// 安全: 仮想ホスト名（フォルダを HTTPS サイトにする。file:// は使わない）、
// ナビゲーション/ポップアップ/権限/ダウンロードは遮断、devtools は無効。ページとは
// 素の JSON の postMessage でやり取りする。
namespace Signage_Player_WPF
{
    public sealed class HtmlFrameHost : IDisposable
    {
        public const string VirtualHost = "content.prisanex.local";

        /// <summary>
        /// Created on the first StartAsync and then reused by every host, so all tiles share one
        /// user data folder and one set of browser arguments.
        /// </summary>
        static CoreWebView2Environment _env;
        /// <summary>
        /// Shared by all hosts; a request that takes longer than ten seconds throws, which becomes
        /// a network error reply for lottery calls and a log line for events.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        readonly string _folder;
        readonly string _entry;
        /// <summary>
        /// A delegate rather than a snapshot, so credentials changed after construction are used by
        /// the next request.
        /// </summary>
        readonly Func<AppSettingsModel> _settings;
        readonly int _mediaId;
        bool _disposed;

        public WebView2 View { get; }

        // ページからの合図: 操作あり / 終了 / 意図的な黒画面。
        public event Action Interaction;
        public event Action Ended;
        public event Action<bool> IntentionalBlack;

        public HtmlFrameHost(string folder, string entry, int mediaId,
                             Func<AppSettingsModel> settings)
        {
            _folder = folder;
            _entry = string.IsNullOrWhiteSpace(entry) ? "index.html" : entry.TrimStart('/');
            _mediaId = mediaId;
            _settings = settings;
            // Black until the page paints, so the tile shows no white background while loading.
            View = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Black };
        }

        static async Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            if (_env != null) return _env;
            string userDataFolder = Path.Combine(App.InstallRoot, "webview2_data");
            Directory.CreateDirectory(userDataFolder);
            // The autoplay flag lets pages start media without a click or tap.
            var opts = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required "
                                          + "--disable-features=Translate");
            _env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, opts);
            return _env;
        }

        public async Task StartAsync()
        {
            CoreWebView2Environment env = await GetEnvironmentAsync();
            await View.EnsureCoreWebView2Async(env);
            // Dispose can run while the awaits above are pending; returning here means no handlers
            // or navigation are set up on a disposed host.
            if (_disposed) return;

            CoreWebView2 c = View.CoreWebView2;
            CoreWebView2Settings s = c.Settings;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.IsZoomControlEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.AreDefaultScriptDialogsEnabled = false;

            // Files in the folder are served as the page's own origin, and DenyCors refuses them
            // to requests from other origins.
            c.SetVirtualHostNameToFolderMapping(VirtualHost, _folder,
                CoreWebView2HostResourceAccessKind.DenyCors);

            string allowedPrefix = "https://" + VirtualHost + "/";

            c.NavigationStarting += (_, e) =>
            {
                // 内部ホストのみ。それ以外（外部リンク、
                // about:blank など）は遮断する。
                if (!e.Uri.StartsWith(allowedPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    PlayerLog.Warn("HTML_BLOCK", "navigation blocked: " + e.Uri);
                }
            };
            c.FrameNavigationStarting += (_, e) =>
            {
                // Unlike the top frame, subframes may also load about: URLs such as about:blank.
                // Blocked frame navigations are not logged.
                if (!e.Uri.StartsWith(allowedPrefix, StringComparison.OrdinalIgnoreCase)
                    && !e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            // Marking the request handled without supplying a window means no window opens.
            c.NewWindowRequested += (_, e) => e.Handled = true;       // ポップアップを抑止
            c.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny; // カメラ/マイク/位置情報は許可しない
            c.DownloadStarting += (_, e) => e.Cancel = true;
            c.ProcessFailed += (_, e) =>
                PlayerLog.Warn("HTML_PROCESS", $"kind={e.ProcessFailedKind} reason={e.Reason}");

            c.WebMessageReceived += OnWebMessage;

            c.Navigate(allowedPrefix + _entry);
            PlayerLog.Info("HTML_START", $"media={_mediaId} folder={Path.GetFileName(_folder)} entry={_entry}");
        }

        void Post(object payload)
        {
            // Does nothing before the core exists or after Dispose.
            if (_disposed || View.CoreWebView2 == null) return;
            try { View.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload)); }
            catch (Exception ex) { PlayerLog.Warn("HTML_POST", ex.Message); }
        }

        // JsonObject を JSON のまま送る。
        void PostRaw(JsonObject obj)
        {
            if (_disposed || View.CoreWebView2 == null) return;
            try { View.CoreWebView2.PostWebMessageAsJson(obj.ToJsonString()); }
            catch (Exception ex) { PlayerLog.Warn("HTML_POST", ex.Message); }
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            JsonObject msg;
            // Anything that is not valid JSON, or is JSON but not an object, is dropped without a
            // reply.
            try { msg = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
            catch { return; }
            if (msg == null) return;
            // A missing type becomes "", and a message whose type is "" or unknown matches no case
            // and is ignored.
            string type = msg["type"]?.GetValue<string>() ?? "";
            switch (type)
            {
                case "ready":
                    PlayerLog.Info("HTML_READY", $"media={_mediaId}");
                    break;
                case "interaction":
                    Interaction?.Invoke();
                    break;
                case "ended":
                    Ended?.Invoke();
                    break;
                case "state":
                    JsonNode ib = msg["intentionalBlack"];
                    // The event fires only when the field is present; its value is read as a JSON
                    // boolean.
                    if (ib != null) IntentionalBlack?.Invoke(ib.GetValue<bool>());
                    break;
                case "result":
                    // The data is sent on as JSON text and parsed again in ReportEventAsync.
                    // Missing data becomes null.
                    ReportEventAsync("result", msg["data"]?.ToJsonString());
                    break;
                case "lottery.draw":
                    // Not awaited, so the handler returns at once. The page matches the later
                    // reply by the requestId that is sent back.
                    _ = LotteryAsync(msg, draw: true);
                    break;
                case "lottery.summary":
                    _ = LotteryAsync(msg, draw: false);
                    break;
            }
        }

        (string apiBase, string deviceId, string token) Creds()
        {
            AppSettingsModel s = _settings();
            // Trims whitespace and trailing slashes, so "base/" becomes "base" and the API paths
            // joined later have one slash. A null settings object gives three empty strings.
            return ((s?.ApiBaseUrl ?? "").Trim().TrimEnd('/'), s?.DeviceId ?? "", s?.AuthToken ?? "");
        }

        // ページからの抽選要求はネイティブのプレイヤーを通して処理する。
        async Task LotteryAsync(JsonObject msg, bool draw)
        {
            string requestId = msg["requestId"]?.GetValue<string>() ?? "";
            // A missing requestId becomes "" and a missing campaignId becomes 0.
            int campaignId = msg["campaignId"]?.GetValue<int>() ?? 0;
            JsonObject reply;
            try
            {
                var (apiBase, deviceId, token) = Creds();
                if (apiBase == "" || deviceId == "" || token == "")
                    throw new InvalidOperationException("not_authenticated");
                string url = apiBase + "/prisanex/device_api/lottery_draw.php";
                HttpResponseMessage res;
                if (draw)
                {
                    string body = JsonSerializer.Serialize(new
                    {
                        device_id = deviceId, auth_token = token,
                        campaign_id = campaignId, request_id = requestId
                    });
                    res = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                }
                else
                {
                    // The summary call uses GET with escaped query values. campaignId is an int
                    // and is added as it is.
                    res = await Http.GetAsync(url + "?device_id=" + Uri.EscapeDataString(deviceId)
                                 + "&auth_token=" + Uri.EscapeDataString(token)
                                 + "&campaign_id=" + campaignId + "&summary=1");
                }
                string text = await res.Content.ReadAsStringAsync();
                // The status code is only logged, so any body that parses to a JSON object is
                // returned as the reply. Other JSON becomes bad_response, and text that is not
                // JSON throws and becomes a network error.
                reply = JsonNode.Parse(text) as JsonObject ?? new JsonObject { ["status"] = "error", ["error"] = "bad_response" };
                if (draw) PlayerLog.Info("LOTTERY", $"campaign={campaignId} http={(int)res.StatusCode} result={reply["result"]?.ToString() ?? reply["error"]?.ToString()}");
            }
            catch (Exception ex)
            {
                PlayerLog.Warn("LOTTERY", $"campaign={campaignId} error={ex.Message}");
                reply = new JsonObject { ["status"] = "error", ["error"] = "network", ["message"] = ex.Message };
            }
            // Set after the server fields, so these two overwrite any fields with the same names
            // in the server reply.
            reply["type"] = draw ? "lottery.result" : "lottery.summary";
            reply["requestId"] = requestId;
            // CoreWebView2 must be used on the UI thread, and dispatching the post keeps it there
            // wherever the continuation resumes.
            await Application.Current.Dispatcher.InvokeAsync(() => PostRaw(reply));
        }

        async Task ReportEventAsync(string eventType, string dataJson)
        {
            try
            {
                var (apiBase, deviceId, token) = Creds();
                // Unlike the lottery path, a missing credential here makes the call return with no
                // report and no log.
                if (apiBase == "" || deviceId == "" || token == "") return;
                var envelope = new JsonObject
                {
                    ["device_id"] = deviceId,
                    ["auth_token"] = token,
                    ["media_id"] = _mediaId,
                    ["event_type"] = eventType,
                    ["occurred_at_utc"] = DateTime.UtcNow.ToString("o"),
                    ["data"] = dataJson != null ? JsonNode.Parse(dataJson) : null
                };
                HttpResponseMessage res = await Http.PostAsync(
                    apiBase + "/prisanex/device_api/content_event_notify.php",
                    new StringContent(envelope.ToJsonString(), Encoding.UTF8, "application/json"));
                // The response body is not read, and failures of this call are only logged.
                res?.Dispose();
            }
            catch (Exception ex)
            {
                PlayerLog.Warn("HTML_EVENT", ex.Message);
            }
        }

        public void Dispose()
        {
            // A repeated call returns here, so Dispose can safely be called more than once.
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (View.CoreWebView2 != null)
                    View.CoreWebView2.WebMessageReceived -= OnWebMessage;
            }
            catch { }
            try { View.Dispose(); } catch { }
        }
    }
}
