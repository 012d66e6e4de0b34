/*
 * Builds a clock widget, parses and renders the news ticker, and resolves the ticker's label
 * image. CreateClockFrame returns a Border that a DispatcherTimer refreshes once a second.
 * ParseTickerSettings turns a JSON string into a TickerWidgetSettings object, clamping each number
 * into a fixed range. ApplyTickerItemsToTracks and LayoutTickerTracks then fill two identical text
 * tracks and place the second one directly after the first, so the text can loop. The colour
 * helpers choose black or white text from the WCAG relative-luminance contrast of the band
 * background after it is composited onto black.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using LibVLCSharp.Shared;

namespace Signage_Player_WPF
{
    public partial class MainWindow : Window
    {
        // 時計枠のフレームを生成。年月日のみ描画（ラッパー div は上書きに使用）
        private UIElement CreateClockFrame(int x, int y, int w, int h, int z, string textContent, int pageGen, CancellationToken ct)
        {
            // The template name changes only the date format below. The colour settings feed the
            // background and text brushes.
            var settings = ParseClockSettings(textContent);

            // Only the sprite_v2_t2 template drops the year, giving a month, day and weekday date.
            string dateFmt = settings.DesignTemplate == "sprite_v2_t2" ? "MM月dd日(ddd)" : "yyyy年MM月dd日(ddd)";
            // The ja-JP culture makes "ddd" produce the Japanese short weekday name, whatever
            // culture the machine uses.
            var ci = new System.Globalization.CultureInfo("ja-JP");

            // An unparsable or missing BgColor falls back to fully transparent ARGB (0,0,0,0), so
            // whatever lies underneath shows through. ClipToBounds stops oversized digits from
            // spilling outside the frame.
            var border = new Border
            {
                Width = w,
                Height = h,
                Background = MakeColorBrush(settings.BgColor, 0, 0, 0, 0),
                BorderBrush = null,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                ClipToBounds = true
            };

            // These attached properties take effect only when the returned border is placed on a
            // Canvas. The z value orders it against the page's other elements.
            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
            Panel.SetZIndex(border, z);

            var grid = new Grid { ClipToBounds = true };
            // The star heights split the frame 62% to the time row and 38% to the date row.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.62, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.38, GridUnitType.Star) });
            border.Child = grid;

            // Each font size is taken from whichever dimension is more limiting, then clamped. For
            // example, w=400 and h=200 give min(104, 88)=88 for the time and min(44, 30)=30 for
            // the date, both inside their clamps.
            int timeFont = Math.Max(18, Math.Min(220, (int)Math.Round(Math.Min(h * 0.52, w * 0.22))));
            int dateFont = Math.Max(10, Math.Min(84, (int)Math.Round(Math.Min(h * 0.22, w * 0.075))));

            TextBlock? timeText;
            TextBlock? dateText;

            // Both text colours come from FontColor. MakeTextBrush turns a bad or missing value
            // into white.
            timeText = new TextBlock
            {
                Foreground = MakeTextBrush(settings.FontColor),
                FontSize = timeFont,
                FontFamily = ClockDigitalFontFamily,
                FontStyle = System.Windows.FontStyles.Italic,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            Grid.SetRow(timeText, 0);
            grid.Children.Add(timeText);

            dateText = new TextBlock
            {
                Foreground = MakeTextBrush(settings.FontColor),
                FontSize = dateFont,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI, Meiryo, Segoe UI"),
                FontStyle = System.Windows.FontStyles.Normal,
                FontWeight = System.Windows.FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            Grid.SetRow(dateText, 1);
            grid.Children.Add(dateText);

            // The local function captures both TextBlocks and the date format, so every timer tick
            // writes fresh text into the same elements.
            void UpdateClock()
            {
                var now = DateTime.Now;
                if (timeText != null) timeText.Text = now.ToString("HH:mm:ss");
                if (dateText != null) dateText.Text = now.ToString(dateFmt, ci);
            }

            // Running it once before the timer starts keeps the blocks from staying empty for the
            // first second.
            UpdateClock();
            // DispatcherTimer ticks on the UI thread, so UpdateClock can set Text directly. The
            // timer is added to _pageWidgetTimers, and nothing in this method stops it.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) => UpdateClock();
            timer.Start();
            _pageWidgetTimers.Add(timer);

            return border;
        }



        /// <summary>
        /// A null, empty or whitespace-only separator, or a lone ASCII or full-width bar, becomes
        /// the default separator string. Any other value is returned trimmed, so spaces around a
        /// custom separator are removed.
        /// </summary>
        private static string NormalizeTickerSep(string? raw)
        {
            var sep = (raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(sep))
                return " | 次のニュース | ";

            // 旧 KM 既定値だった "|" / "｜" 単独は新既定に移行
            if (sep == "|" || sep == "｜")
                return " | 次のニュース | ";

            return sep;
        }

        /// <summary>
        /// Input that is empty or does not start with "{" returns the defaults without parsing.
        /// Each property is applied only when its JSON type matches, so a wrong type leaves that
        /// setting at its default.
        /// </summary>
        private static TickerWidgetSettings ParseTickerSettings(string raw)
        {
            var settings = new TickerWidgetSettings();
            if (string.IsNullOrWhiteSpace(raw)) return settings;

            var trimmed = raw.Trim();
            // JSON arrays and scalars are rejected here before parsing, and a non-object root is
            // rejected again after parsing.
            if (!trimmed.StartsWith("{")) return settings;

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return settings;

                // widget != "ticker" は拒否
                if (root.TryGetProperty("widget", out var wProp) && wProp.ValueKind == JsonValueKind.String)
                {
                    // A missing or non-string widget property is accepted. Only an explicit string
                    // other than "ticker" (case-insensitive) discards the whole configuration.
                    var w = (wProp.GetString() ?? "").Trim().ToLowerInvariant();
                    if (w != "ticker")
                        return settings;
                }

                if (root.TryGetProperty("rss_url", out var urlProp) && urlProp.ValueKind == JsonValueKind.String)
                    settings.RssUrl = (urlProp.GetString() ?? "").Trim();

                if (root.TryGetProperty("refresh_sec", out var refProp) && refProp.ValueKind == JsonValueKind.Number)
                {
                    // GetInt32 throws when the number is fractional or out of range. The catch
                    // then returns settings with every property parsed before this one already
                    // applied.
                    var v = refProp.GetInt32();
                    // Zero or negative values keep the default. Positive values are clamped to
                    // 60–86400 seconds, so 30 becomes 60.
                    if (v > 0) settings.RefreshSec = Math.Max(60, Math.Min(86400, v));
                }

                if (root.TryGetProperty("sep", out var sep) && sep.ValueKind == JsonValueKind.String)
                    settings.Sep = NormalizeTickerSep(sep.GetString());

                // 区切り文字フォント色（帯が暗いときに見やすくする既定）
                if (root.TryGetProperty("sep_font_color", out var sepFc) && sepFc.ValueKind == JsonValueKind.String)
                {
                    var hex = (sepFc.GetString() ?? "").Trim();
                    if (!string.IsNullOrEmpty(hex)) settings.SepFontColor = hex;
                }

                if (root.TryGetProperty("max_items", out var mi) && mi.ValueKind == JsonValueKind.Number)
                {
                    var v = mi.GetInt32();
                    if (v > 0) settings.MaxItems = Math.Max(1, Math.Min(50, v));
                }

                // title のみは廃止（環境に残っていても title_desc とみなす）
                settings.ContentMode = "title_desc";

                if (root.TryGetProperty("desc_max_len", out var dl) && dl.ValueKind == JsonValueKind.Number)
                {
                    var v = dl.GetInt32();
                    if (v > 0) settings.DescMaxLen = Math.Max(10, Math.Min(500, v));
                }

                if (root.TryGetProperty("speed", out var sp) && sp.ValueKind == JsonValueKind.Number)
                {
                    var v = sp.GetInt32();
                    if (v > 0) settings.SpeedPxPerSec = Math.Max(10, Math.Min(1000, v));
                }

                if (root.TryGetProperty("font_size", out var fs) && fs.ValueKind == JsonValueKind.Number)
                {
                    var v = fs.GetInt32();
                    if (v > 0) settings.FontSize = Math.Max(8, Math.Min(200, v));
                }

                if (root.TryGetProperty("font_color", out var fc) && fc.ValueKind == JsonValueKind.String)
                {
                    var hex = (fc.GetString() ?? "").Trim();
                    if (!string.IsNullOrEmpty(hex)) settings.FontColor = hex;
                }

                if (root.TryGetProperty("bg_color", out var bc) && bc.ValueKind == JsonValueKind.String)
                {
                    var hex = (bc.GetString() ?? "").Trim();
                    if (!string.IsNullOrEmpty(hex)) settings.BgColor = hex;
                }

                // ティッカー左端ラベル
                if (root.TryGetProperty("label_enabled", out var leProp))
                {
                    // Only real JSON booleans count. A string "true" is ignored.
                    if (leProp.ValueKind == JsonValueKind.True || leProp.ValueKind == JsonValueKind.False)
                        settings.LabelEnabled = leProp.GetBoolean();
                }
                if (root.TryGetProperty("label_mode", out var lmProp) && lmProp.ValueKind == JsonValueKind.String)
                {
                    var lm = (lmProp.GetString() ?? "").Trim().ToLowerInvariant();
                    // Any mode other than "image", including an empty string, is stored as "text".
                    settings.LabelMode = lm == "image" ? "image" : "text";
                }
                if (root.TryGetProperty("label_text", out var ltProp) && ltProp.ValueKind == JsonValueKind.String)
                {
                    var lt = (ltProp.GetString() ?? "").Trim();
                    if (!string.IsNullOrEmpty(lt)) settings.LabelText = lt;
                }
                if (root.TryGetProperty("label_image_url", out var liProp) && liProp.ValueKind == JsonValueKind.String)
                    settings.LabelImageUrl = (liProp.GetString() ?? "").Trim();
                if (root.TryGetProperty("label_width", out var lwProp) && lwProp.ValueKind == JsonValueKind.Number)
                {
                    var v = lwProp.GetInt32();
                    // A width of 20 is raised to 60, and 1000 is lowered to 480.
                    if (v > 0) settings.LabelWidth = Math.Max(60, Math.Min(480, v));
                }
                if (root.TryGetProperty("label_font_color", out var lfProp) && lfProp.ValueKind == JsonValueKind.String)
                {
                    var hex = (lfProp.GetString() ?? "").Trim();
                    if (!string.IsNullOrEmpty(hex)) settings.LabelFontColor = hex;
                }

                // タイトル
                if (root.TryGetProperty("title_font_size", out var tfProp) && tfProp.ValueKind == JsonValueKind.Number)
                {
                    var v = tfProp.GetInt32();
                    if (v > 0) settings.TitleFontSize = Math.Max(8, Math.Min(200, v));
                }
                if (root.TryGetProperty("title_font_color", out var tfcProp) && tfcProp.ValueKind == JsonValueKind.String)
                {
                    var hex = (tfcProp.GetString() ?? "").Trim();
                    if (!string.IsNullOrEmpty(hex)) settings.TitleFontColor = hex;
                }

                // 出典
                if (root.TryGetProperty("source_font_size", out var sfProp) && sfProp.ValueKind == JsonValueKind.Number)
                {
                    var v = sfProp.GetInt32();
                    if (v > 0) settings.SourceFontSize = Math.Max(8, Math.Min(200, v));
                }

                // 概要
                if (root.TryGetProperty("desc_font_size", out var dfProp) && dfProp.ValueKind == JsonValueKind.Number)
                {
                    var v = dfProp.GetInt32();
                    if (v > 0) settings.DescFontSize = Math.Max(8, Math.Min(200, v));
                }
                if (root.TryGetProperty("desc_font_color", out var dfcProp) && dfcProp.ValueKind == JsonValueKind.String)
                {
                    var hex = (dfcProp.GetString() ?? "").Trim();
                    if (!string.IsNullOrEmpty(hex)) settings.DescFontColor = hex;
                }
            }
            catch
            {
                // 不正 JSON は既定値
            }

            // The same object is returned whether parsing succeeded, bailed out early or threw.
            return settings;
        }

        /// <summary>
        /// A parsable hex string wins. Otherwise the brush is built from the four fallback
        /// components, in ARGB order.
        /// </summary>
        private static System.Windows.Media.Brush MakeColorBrush(string? hex, byte fallbackA, byte fallbackR, byte fallbackG, byte fallbackB)
        {
            if (TryParseHexColor(hex, out var c))
                return new SolidColorBrush(c);
            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(fallbackA, fallbackR, fallbackG, fallbackB));
        }

        /// <summary>
        /// Any unparsable value yields the shared white brush, not a new one.
        /// </summary>
        private static System.Windows.Media.Brush MakeTextBrush(string? hex)
        {
            if (TryParseHexColor(hex, out var c))
                return new SolidColorBrush(c);
            return System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Clamps before the cast, so out-of-range integers saturate at 0 or 255 instead of
        /// wrapping.
        /// </summary>
        private static byte ClampByte(int v) => (byte)Math.Max(0, Math.Min(255, v));

        /// <summary>
        /// Linearises one sRGB channel in 0..1. Values at or below the 0.03928 threshold are scaled
        /// linearly, and the rest go through the 2.4 power curve. For example, 0.5 gives about
        /// 0.214.
        /// </summary>
        private static double SrgbToLinear(double c)
        {
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Alpha is ignored. Pure white gives 1.0 and pure black gives 0.0, which are the two
        /// extremes ContrastRatio is compared against.
        /// </summary>
        private static double RelativeLuminance(System.Windows.Media.Color c)
        {
            double r = SrgbToLinear(c.R / 255.0);
            double g = SrgbToLinear(c.G / 255.0);
            double b = SrgbToLinear(c.B / 255.0);
            return 0.2126 * r + 0.7152 * g + 0.0722 * b;
        }

        /// <summary>
        /// The argument order does not matter. The 0.05 offset keeps the denominator non-zero, so
        /// results run from 1 (equal) to 21 (white against black).
        /// </summary>
        private static double ContrastRatio(double lum1, double lum2)
        {
            double max = Math.Max(lum1, lum2);
            double min = Math.Min(lum1, lum2);
            return (max + 0.05) / (min + 0.05);
        }

        /// <summary>帯背景 A は黒の上に乗るので、事前合成結果でコントラストを決める</summary>
        private static System.Windows.Media.Color CompositeOntoBlack(System.Windows.Media.Color bg)
        {
            // Each channel is scaled by opacity, as if painted over black. For example, A=128 and
            // R=255 give a=0.502 and R=128. The returned colour is opaque.
            double a = bg.A / 255.0;
            byte r = ClampByte((int)Math.Round(bg.R * a));
            byte g = ClampByte((int)Math.Round(bg.G * a));
            byte b = ClampByte((int)Math.Round(bg.B * a));
            return System.Windows.Media.Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// A missing or invalid background yields white text. Black text wins once the composite
        /// luminance passes about 0.179. Opaque #808080 has luminance 0.216, giving 5.3:1 on black
        /// against 4.0:1 on white, so black is chosen.
        /// </summary>
        private static string AutoTextHexForBackground(string? bgHex)
        {
            if (!TryParseHexColor(bgHex, out var bg))
                return "#ffffff";
            var composite = CompositeOntoBlack(bg);
            double lum = RelativeLuminance(composite);
            double onWhite = ContrastRatio(1.0, lum);
            double onBlack = ContrastRatio(0.0, lum);
            // A tie goes to white.
            return onBlack > onWhite ? "#000000" : "#ffffff";
        }

        /// <summary>
        /// The hex result is mapped back to the shared Black or White brush instead of creating a
        /// new brush.
        /// </summary>
        private static System.Windows.Media.Brush MakeAutoTextBrushForBackground(string? bgHex)
        {
            string hex = AutoTextHexForBackground(bgHex);
            if (string.Equals(hex, "#000000", StringComparison.OrdinalIgnoreCase))
                return System.Windows.Media.Brushes.Black;
            return System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// An infinite available size lets the block report its natural width. Any exception during
        /// measuring is swallowed, leaving DesiredSize as it was.
        /// </summary>
        private static void MeasureBlock(TextBlock tb)
        {
            try { tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); } catch { }
        }

        /// <summary>
        /// Non-finite or negative sizes become 0, so later layout arithmetic never sees NaN or
        /// infinity.
        /// </summary>
        private static (double W, double H) GetDesiredSize(TextBlock tb)
        {
            MeasureBlock(tb);
            var w = double.IsFinite(tb.DesiredSize.Width) ? tb.DesiredSize.Width : 0;
            var h = double.IsFinite(tb.DesiredSize.Height) ? tb.DesiredSize.Height : 0;
            return (Math.Max(0, w), Math.Max(0, h));
        }

        /// <summary>
        /// Inlines are cleared before Text is set so that no Runs from an earlier item build
        /// remain. Both tracks get the same string so the loop looks continuous.
        /// </summary>
        private static void ApplyTickerTextToTracks(TickerFrameUi ui, string text)
        {
            ui.Track1.Inlines.Clear();
            ui.Track2.Inlines.Clear();
            ui.Track1.Text = text;
            ui.Track2.Text = text;
        }

        /// <summary>
        /// Both tracks receive identical Run sequences. An empty item list leaves both tracks
        /// empty.
        /// </summary>
        private static void ApplyTickerItemsToTracks(TickerFrameUi ui, TickerWidgetSettings settings, List<TickerItemDto> items)
        {
            void BuildTrack(TextBlock tb)
            {
                tb.Text = "";
                tb.Inlines.Clear();

                bool first = true;
                foreach (var it in items)
                {
                    if (!first)
                    {
                        // The separator goes only between items, never before the first. It uses
                        // the track's own size and weight, and SepFontColor or else FontColor.
                        tb.Inlines.Add(new Run(settings.Sep ?? " | 次のニュース | ")
                        {
                            Foreground = MakeTextBrush(settings.SepFontColor ?? settings.FontColor),
                            FontSize = tb.FontSize,
                            FontWeight = tb.FontWeight
                        });
                    }
                    first = false;

                    // Titles are always bold. A null title still adds an empty Run, so separators
                    // stay in place.
                    tb.Inlines.Add(new Run(it.Title ?? "")
                    {
                        Foreground = MakeTextBrush(settings.TitleFontColor ?? settings.FontColor),
                        FontSize = settings.TitleFontSize ?? settings.FontSize,
                        FontWeight = FontWeights.Bold
                    });

                    // 出典色は背景の明るさに応じて白/黒から選ぶ
                    if (!string.IsNullOrWhiteSpace(it.Source)
                        && (settings.ContentMode == "title_source" || settings.ContentMode == "title_source_desc"))
                    {
                        // The source is wrapped in full-width brackets. Its colour ignores the
                        // configured colours and is picked from BgColor contrast.
                        var src = "【" + it.Source!.Trim() + "】";
                        tb.Inlines.Add(new Run(src)
                        {
                            Foreground = MakeAutoTextBrushForBackground(settings.BgColor),
                            FontSize = settings.SourceFontSize ?? settings.FontSize,
                            FontWeight = FontWeights.Normal,
                        });
                    }

                    // 概要
                    if (!string.IsNullOrWhiteSpace(it.Desc)
                        && (settings.ContentMode == "title_desc" || settings.ContentMode == "title_source_desc"))
                    {
                        // This plain space Run inherits the TextBlock's font settings and
                        // separates the title from the description.
                        tb.Inlines.Add(new Run(" "));
                        tb.Inlines.Add(new Run(it.Desc!.Trim())
                        {
                            Foreground = MakeTextBrush(settings.DescFontColor ?? settings.FontColor),
                            FontSize = settings.DescFontSize ?? settings.FontSize,
                            FontWeight = FontWeights.Normal
                        });
                    }
                }
            }

            // The local function is run once per track, so the two tracks end up as identical
            // copies.
            BuildTrack(ui.Track1);
            BuildTrack(ui.Track2);
        }

        /// <summary>
        /// Only Track1 is measured because both tracks hold the same content. The measured width is
        /// stored in ui.TextWidth.
        /// </summary>
        private static void LayoutTickerTracks(TickerFrameUi ui, int viewportW, int h)
        {
            var size = GetDesiredSize(ui.Track1);
            var textW = size.W;
            var textH = size.H;

            ui.TextWidth = textW;

            // 垂直中央
            double top = Math.Max(0, (h - textH) / 2.0);
            // Text taller than the band is pinned to the top (top=0) instead of getting a negative
            // offset.
            Canvas.SetTop(ui.Track1, top);
            Canvas.SetTop(ui.Track2, top);

            // ループ間隔
            double loopW = ui.TextWidth + ui.Gap;
            // Track1 sits at ui.X and Track2 sits one loop width to its right. For example, width
            // 800, Gap 40 and X=-100 put Track2 at 740. A near-zero loop width falls back to the
            // viewport width so that the tracks do not overlap.
            if (loopW <= 1)
                loopW = Math.Max(1, viewportW);

            // track1: x
            Canvas.SetLeft(ui.Track1, ui.X);
            // track2: x + loopW
            Canvas.SetLeft(ui.Track2, ui.X + loopW);
        }

        /// <summary>
        /// Downloads and decodes an image synchronously. Any failure, including the 10-second
        /// HttpClient timeout, is logged and returns null.
        /// </summary>
        private static BitmapSource? TryLoadImageFromHttp(Uri uri)
        {
            try
            {
                // The download runs on the thread pool with ConfigureAwait(false), so the blocking
                // GetResult does not need the calling thread to resume. The caller still waits
                // until the download finishes.
                var bytes = Task.Run(async () =>
                {
                    using var http = new HttpClient();
                    http.Timeout = TimeSpan.FromSeconds(10);
                    return await http.GetByteArrayAsync(uri).ConfigureAwait(false);
                }).GetAwaiter().GetResult();

                // An empty body is treated as no image.
                if (bytes == null || bytes.Length == 0) return null;

                // WPF BitmapImage は stream から生成できる
                using var ms = new MemoryStream(bytes);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream at the
                // end of the scope does not affect the bitmap.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bi.Freeze();
                return bi;
            }
            catch (Exception ex)
            {
                // Logs the URI and the exception message, then returns null so the caller can fall
                // back.
                PlayerLog.Warn("TICKER_LABEL_HTTP", $"uri={uri} err={ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns at most one URI. An empty list means nothing could be resolved or an exception
        /// was swallowed.
        /// </summary>
        private List<Uri> ResolveTickerLabelImageUris(string raw)
        {
            var list = new List<Uri>();
            var s = (raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return list;

            try
            {
                // 1) absolute URL
                if (Uri.TryCreate(s, UriKind.Absolute, out var abs))
                {
                    // Any string that parses as an absolute URI is returned as is, before any file
                    // check.
                    list.Add(abs);
                    return list;
                }

                // 2) local absolute path
                if (Path.IsPathRooted(s) && File.Exists(s))
                {
                    // A rooted path is used only if the file exists. Otherwise the value falls
                    // through to web-path handling.
                    list.Add(new Uri(Path.GetFullPath(s), UriKind.Absolute));
                    return list;
                }

                // 3) web path: /prisanex/image/... → base(ApiBaseUrl など) + path
                var path = s;
                // A bare name such as "logo.png" becomes "/prisanex/image/logo.png". Values that
                // already start with "/" are kept unchanged.
                if (!path.StartsWith("/"))
                    path = "/prisanex/image/" + path.TrimStart('/');

                if (path.StartsWith("/"))
                {
                    // The base comes from the current settings' ApiBaseUrl and falls back to a
                    // localhost base when that is missing. An unparsable base adds nothing.
                    var baseUrl = (_settingsWatcher.Current?.ApiBaseUrl ?? "http://localhost").Trim();
                    if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
                    {
                        // Because path starts with "/", it replaces any path in the base URL. Only
                        // the scheme, host and port of ApiBaseUrl survive.
                        var built = new Uri(baseUri, path);
                        list.Add(built);
                        PlayerLog.Info("TICKER_LABEL_RESOLVE", $"raw={raw} baseUrl={baseUrl} resolved={built}");
                    }
                }
            }
            catch
            {
            }

            // A relative value that cannot be resolved leaves the list empty.
            return list;
        }
    }
}
