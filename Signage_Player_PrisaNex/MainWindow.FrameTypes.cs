/*
 * Runs an RSS news ticker for one frame of the signage window and declares the types it and the
 * other frames use: Win32 interop shapes, the ticker and weather UI holders, and the weather
 * settings with their defaults. RunTickerFrameAsync loops on a background context. Each pass asks
 * the server's ticker API for JSON, parses the text and an optional item list, then marshals to
 * the dispatcher to fill the ticker's two text tracks and lay them out again. Each dispatcher
 * callback checks the cancellation token and the page generation first, so a ticker left over from
 * a replaced page cannot touch the current controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Signage_Player_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Callback shape for Win32 window enumeration; returning true tells the enumerator to keep
        /// going.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Mirrors the Win32 MONITORINFO layout, so fields must stay in this order; by the Win32
        /// convention cbSize must hold the struct's size before the struct is passed to the OS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Win32 RECT in screen pixels; its four ints are laid out in declaration order.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private sealed partial class TickerFrameUi
        {
            public Border Root { get; set; } = new();
            public Canvas Host { get; set; } = new();
            public TextBlock Track1 { get; set; } = new();
            public TextBlock Track2 { get; set; } = new();
            public double Gap { get; set; } = 80;
            public DispatcherTimer AnimTimer { get; set; } = new();
            /// <summary>
            /// Last text applied to the tracks, either fetched text or the error message; an
            /// identical fetch is skipped so the tracks are not rebuilt.
            /// </summary>
            public string LastText { get; set; } = "";
        }

        private sealed class TickerItemDto
        {
            public string Title { get; set; } = "";
            public string Source { get; set; } = "";
            public string Desc { get; set; } = "";
        }

        private sealed class WeatherWidgetSettings
        {
            public string Template { get; set; } = "t1";
            public string AreaMode { get; set; } = "direct";
            public string PlaceName { get; set; } = "Tokyo";
            public string QTL { get; set; } = "Sapporo";
            public string QTR { get; set; } = "Sendai";
            public string QBL { get; set; } = "Osaka";
            public string QBR { get; set; } = "Fukuoka";
            public int CacheTtlSec { get; set; } = 600;
            public int HoursCount { get; set; } = 3;
            public int ForecastDays { get; set; } = 3;
            public string BgColor { get; set; } = "#000000cc";
            public string BgMode { get; set; } = "image";
        }

        private sealed class WeatherFrameUi
        {
            public Border Root { get; set; } = new();
            public TextBlock TitleMain { get; set; } = new();
            public TextBlock TitleSub { get; set; } = new();
            public TextBlock Updated { get; set; } = new();
            public Image CurrentIcon { get; set; } = new();
            public TextBlock CurrentTemp { get; set; } = new();
            public TextBlock CurrentText { get; set; } = new();
            public UniformGrid HoursGrid { get; set; } = new();
            public Grid DaysGrid { get; set; } = new();
            public TextBlock Error { get; set; } = new();
        }

        /// <summary>
        /// Polls the ticker API until ct is cancelled, and returns at once when no RSS URL is
        /// configured; pageGen is the page generation captured when the frame was built.
        /// </summary>
        private async Task RunTickerFrameAsync(TickerFrameUi ui, TickerWidgetSettings settings, CancellationToken ct, int pageGen)
        {
            if (string.IsNullOrWhiteSpace(settings.RssUrl))
                return;

            while (!ct.IsCancellationRequested)
            {
                string? nextText = null;
                List<TickerItemDto>? nextItems = null;

                try
                {
                    var apiBase = (_settingsWatcher.Current?.ApiBaseUrl ?? "http://localhost").Trim().TrimEnd('/');
                    // RefreshSec is also sent as the server cache TTL, content_mode is always
                    // title_desc, and a null Sep is replaced with the default separator.
                    var url = $"{apiBase}/prisanex/widgets/api/rss_ticker_api.php" +
                              $"?rss_url={Uri.EscapeDataString(settings.RssUrl)}" +
                              $"&sep={Uri.EscapeDataString(settings.Sep ?? " | 次のニュース | ")}" +
                              $"&cache_ttl_sec={Uri.EscapeDataString(settings.RefreshSec.ToString(CultureInfo.InvariantCulture))}" +
                              $"&max_items={Uri.EscapeDataString(settings.MaxItems.ToString(CultureInfo.InvariantCulture))}" +
                              $"&content_mode={Uri.EscapeDataString("title_desc")}" +
                              $"&desc_max_len={Uri.EscapeDataString(settings.DescMaxLen.ToString(CultureInfo.InvariantCulture))}";

                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
                    var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                    // Throws on a non-success status so the outer catch logs it and may show the
                    // error text; the body is read first but not used in that case.
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception("rss_api_failed");

                    // API (json)
                    nextText = null;
                    nextItems = null;
                    // Parse errors are turned into an rss_api_invalid_json exception so the log
                    // line names the cause; a well-formed reply whose status is not "ok" only
                    // leaves nextText null.
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        var root = doc.RootElement;
                        if (root.ValueKind == JsonValueKind.Object &&
                            root.TryGetProperty("status", out var st) &&
                            st.ValueKind == JsonValueKind.String &&
                            string.Equals(st.GetString(), "ok", StringComparison.OrdinalIgnoreCase) &&
                            root.TryGetProperty("text", out var tEl) &&
                            tEl.ValueKind == JsonValueKind.String)
                        {
                            nextText = (tEl.GetString() ?? "").Trim();

                            // The items array is optional; if it is missing or yields no titled
                            // items, nextItems stays null and the plain text path is used instead.
                            if (root.TryGetProperty("items", out var itsEl) && itsEl.ValueKind == JsonValueKind.Array)
                            {
                                var list = new List<TickerItemDto>();
                                foreach (var it in itsEl.EnumerateArray())
                                {
                                    if (it.ValueKind != JsonValueKind.Object) continue;

                                    string title = it.TryGetProperty("title", out var tt) && tt.ValueKind == JsonValueKind.String ? (tt.GetString() ?? "") : "";
                                    string source = it.TryGetProperty("source", out var ss) && ss.ValueKind == JsonValueKind.String ? (ss.GetString() ?? "") : "";
                                    string desc = it.TryGetProperty("desc", out var dd) && dd.ValueKind == JsonValueKind.String ? (dd.GetString() ?? "") : "";

                                    title = title.Trim();
                                    source = source.Trim();
                                    desc = desc.Trim();

                                    // Items with a blank title are dropped, so they do not count
                                    // toward the limit.
                                    if (string.IsNullOrWhiteSpace(title)) continue;

                                    list.Add(new TickerItemDto { Title = title, Source = source, Desc = desc });

                                    // The limit is clamped to 1..50, for example MaxItems 0 gives
                                    // 1 and 200 gives 50; breaking once Count reaches it caps the
                                    // list at exactly that size.
                                    var max = Math.Max(1, Math.Min(50, settings.MaxItems));
                                    if (list.Count >= max) break;
                                }

                                if (list.Count > 0)
                                    nextItems = list;
                            }
                        }
                    }
                    catch (JsonException) { throw new Exception("rss_api_invalid_json"); }

                    // Blank or missing text changes nothing on screen, so the previous ticker
                    // content stays.
                    if (!string.IsNullOrWhiteSpace(nextText))
                    {
                        // Awaiting the dispatcher operation waits until the UI work has run before
                        // the delay starts.
                        await Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (ct.IsCancellationRequested) return;
                            if (pageGen != _pageGeneration) return;

                            // Ordinal compare against LastText, so an unchanged feed does not
                            // reset the tracks or their layout.
                            if (string.Equals(ui.LastText, nextText, StringComparison.Ordinal))
                                return;

                            if (nextItems != null)
                                ApplyTickerItemsToTracks(ui, settings, nextItems);
                            else
                                ApplyTickerTextToTracks(ui, nextText);               // 旧方式（fallback用）

                            ui.LastText = nextText;

                            // Root's Width and Height are cast to int for the layout pass.
                            LayoutTickerTracks(ui, (int)ui.Root.Width, (int)ui.Root.Height);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the pass, whether HTTP, timeout, status or JSON, is logged
                    // under TICKER with only the exception message.
                    PlayerLog.Warn("TICKER", ex.Message);

                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        if (pageGen != _pageGeneration) return;
                        // The error text is shown only while nothing has been displayed yet; good
                        // content already on screen is kept through later failures, and setting
                        // LastText stops repeated errors from laying out again.
                        if (string.IsNullOrWhiteSpace(ui.LastText))
                        {
                            ui.Track1.Text = "RSSÂèñÂæó„Ç®„É©„Éº";
                            ui.Track2.Text = "RSSÂèñÂæó„Ç®„É©„Éº";
                            ui.LastText = ui.Track1.Text ?? "";
                            LayoutTickerTracks(ui, (int)ui.Root.Width, (int)ui.Root.Height);
                        }
                    }));
                }

                // Waits at least 60 seconds whatever RefreshSec says, for example 30 still gives
                // 60; cancellation during the wait throws and ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(60, settings.RefreshSec)), ct); }
                catch { break; }
            }
        }
    }
}
