/*
 * Builds the weather and ticker widgets for a page of the WPF player. Each Create method parses
 * the frame's JSON text into settings, places a z-ordered element on the page canvas, and starts
 * an async loop that fills the element with data. That loop is given the page generation and the
 * cancellation token. The ticker also adds its animation timer to the page's widget timer list.
 * Helpers parse hex colours, map weather codes to short Japanese labels, and load bundled weather
 * icons through a static cache.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Signage_Player_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>"#RGB" / "#RRGGBB" / "#RRGGBBAA"（アルファは末尾）を色に変換。</summary>
        private static bool TryParseHexColor(string? hex, out Color color)
        {
            // The input is trimmed and must start with #. Anything else returns false and leaves
            // color at its default.
            color = default;
            var s = (hex ?? "").Trim();
            if (!s.StartsWith("#")) return false;
            s = s[1..];
            // The short form doubles each digit, so f80 becomes ff8800.
            if (s.Length == 3) s = string.Concat(s.Select(ch => new string(ch, 2)));
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
                return false;
            // Six digits get an opaque alpha appended, so the value is always RRGGBBAA. For
            // example, ff8800 becomes 0xff8800ff.
            if (s.Length == 6) v = (v << 8) | 0xff;
            // Unpacks RRGGBBAA, with alpha in the low byte and red in the high byte. For
            // 0xff8800ff this gives A=255, R=255, G=136, B=0.
            color = Color.FromArgb((byte)v, (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8));
            return true;
        }

        private static string MapWeatherCodeToJaShort(int? weatherCode)
        {
            // Goes through the icon key so that labels and icons stay in step. Any key not listed
            // below shows 不明.
            return WeatherForecastClient.MapWeatherCodeToIconKey(weatherCode) switch
            {
                "clear" => "晴れ",
                "partly_cloudy" => "晴時々曇",
                "cloudy" => "曇り",
                "fog" => "霧",
                "rain_light" => "小雨",
                "rain" => "雨",
                "rain_heavy" => "大雨",
                "snow_light" => "小雪",
                "snow" => "雪",
                "snow_heavy" => "大雪",
                "thunder" => "雷雨",
                _ => "不明"
            };
        }

        /// <summary>同梱アイコン weather-icons/&lt;key&gt;.png を読む（キャッシュ・無い時は1回だけログ）。</summary>
        private static BitmapImage? LoadWeatherIcon(string key)
        {
            // Only successful loads are cached. A missing file is checked again on every call but
            // is logged only once per key.
            if (_weatherIconCache.TryGetValue(key, out var cached)) return cached;
            var path = Path.Combine(WeatherIconBundledDir, key + ".png");
            if (!File.Exists(path))
            {
                if (_weatherIconMissingOnce.Add(key))
                    PlayerLog.Warn("WEATHER_ICON", "アイコンがありません: " + path);
                return null;
            }
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file at EndInit, and Freeze lets the cached image be shared
            // across threads.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            _weatherIconCache[key] = bi;
            return bi;
        }

        private static WeatherWidgetSettings ParseWeatherSettings(string? raw)
        {
            var cfg = new WeatherWidgetSettings();
            var t = (raw ?? "").Trim();
            // Text that does not start with { counts as unconfigured and yields the defaults.
            if (!t.StartsWith("{")) return cfg;

            try
            {
                using var doc = JsonDocument.Parse(t);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return cfg;
                // A string widget field naming anything other than weather rejects the whole
                // config. A missing or non-string widget field is accepted.
                if (root.TryGetProperty("widget", out var wid) && wid.ValueKind == JsonValueKind.String
                    && (wid.GetString() ?? "").Trim().ToLowerInvariant() != "weather")
                    return cfg;

                // Missing, non-string or blank values keep the default.
                string Str(string name, string def)
                {
                    if (!root.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return def;
                    var v = (p.GetString() ?? "").Trim();
                    return string.IsNullOrWhiteSpace(v) ? def : v;
                }
                // Non-number, zero or negative values keep the default. A fractional or
                // out-of-range number makes GetInt32 throw, and the catch then returns cfg with
                // only the fields assigned before that point.
                int Num(string name, int def)
                {
                    if (!root.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number) return def;
                    var v = p.GetInt32();
                    return v > 0 ? v : def;
                }

                // Template, AreaMode and BgMode are lowercased so the comparisons below ignore
                // case. Place names keep their case.
                cfg.Template = Str("template", cfg.Template).ToLowerInvariant();
                cfg.AreaMode = Str("area_mode", cfg.AreaMode).ToLowerInvariant();
                cfg.PlaceName = Str("place_name", cfg.PlaceName);
                cfg.QTL = Str("q_tl", cfg.QTL);
                cfg.QTR = Str("q_tr", cfg.QTR);
                cfg.QBL = Str("q_bl", cfg.QBL);
                cfg.QBR = Str("q_br", cfg.QBR);
                cfg.CacheTtlSec = Num("cache_ttl_sec", cfg.CacheTtlSec);
                cfg.HoursCount = Num("hours_count", cfg.HoursCount);
                cfg.ForecastDays = Num("forecast_days", cfg.ForecastDays);
                cfg.BgColor = Str("bg_color", cfg.BgColor);
                cfg.BgMode = Str("bg_mode", cfg.BgMode).ToLowerInvariant();
            }
            catch
            {
                // 不正 JSON は既定値
            }

            return cfg;
        }

        // 天気枠のフレームを生成。area_mode=quad は4地点を 2x2 で表示（地点ごとに取得ループ）
        private UIElement CreateWeatherFrame(int x, int y, int w, int h, int z, string? textContent, int pageGen, CancellationToken ct)
        {
            var settings = ParseWeatherSettings(textContent);

            // The colour brush is set first and is replaced below only when image mode finds the
            // bundled background file.
            var border = new Border
            {
                Width = w,
                Height = h,
                Background = MakeColorBrush(settings.BgColor, 0xcc, 0, 0, 0),
                ClipToBounds = true
            };
            var bgPath = Path.Combine(WeatherIconBundledDir, WeatherBgFileName);
            if (settings.BgMode == "image" && File.Exists(bgPath))
            {
                // The image brush is frozen and cached by path, so every weather frame reuses one
                // decoded background.
                if (!_weatherBgBrushCache.TryGetValue(bgPath, out var bg))
                {
                    bg = new ImageBrush(new BitmapImage(new Uri(bgPath, UriKind.Absolute))) { Stretch = Stretch.UniformToFill };
                    bg.Freeze();
                    _weatherBgBrushCache[bgPath] = bg;
                }
                border.Background = bg;
            }
            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
            Panel.SetZIndex(border, z);

            bool quad = settings.AreaMode == "quad";
            // The quad order is top-left, top-right, bottom-left, bottom-right, which matches how
            // a two-column UniformGrid fills its rows.
            var places = quad ? new[] { settings.QTL, settings.QTR, settings.QBL, settings.QBR } : new[] { settings.PlaceName };
            var grid = new UniformGrid { Columns = quad ? 2 : 1 };
            border.Child = grid;
            // Font size scales with the height of one cell, with a minimum of 10. A 420-px frame
            // gives 30 for a single place or 15 in quad mode.
            double fs = Math.Max(10, (quad ? h / 2.0 : h) / 14);

            void ApplyTextStyle(TextBlock tb, double size, bool bold)
            {
                tb.Foreground = Brushes.White;
                tb.FontSize = size;
                tb.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
                tb.Margin = new Thickness(4, 0, 4, 0);
                tb.VerticalAlignment = VerticalAlignment.Center;
            }

            foreach (var place in places)
            {
                var ui = new WeatherFrameUi();
                ApplyTextStyle(ui.TitleMain, fs, true);
                ApplyTextStyle(ui.TitleSub, fs, false);
                ApplyTextStyle(ui.Updated, fs * 0.7, false);
                ApplyTextStyle(ui.CurrentTemp, fs * 2.4, true);
                ApplyTextStyle(ui.CurrentText, fs * 1.2, false);
                ApplyTextStyle(ui.Error, fs * 0.7, false);
                ui.TitleMain.Text = "天気";
                ui.TitleSub.Text = place;
                ui.CurrentIcon.Width = ui.CurrentIcon.Height = fs * 3;
                // Three day columns are always created. ForecastDays only decides whether the row
                // is shown.
                for (int i = 0; i < 3; i++) ui.DaysGrid.ColumnDefinitions.Add(new ColumnDefinition());
                ui.DaysGrid.Visibility = settings.ForecastDays > 1 ? Visibility.Visible : Visibility.Collapsed;

                var header = new DockPanel();
                // Updated is docked right before the titles are added, so the last child,
                // TitleSub, fills the remaining width.
                DockPanel.SetDock(ui.Updated, Dock.Right);
                header.Children.Add(ui.Updated);
                header.Children.Add(ui.TitleMain);
                header.Children.Add(ui.TitleSub);
                var current = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                current.Children.Add(ui.CurrentIcon);
                current.Children.Add(ui.CurrentTemp);
                current.Children.Add(ui.CurrentText);
                var stack = new StackPanel { Margin = new Thickness(8) };
                foreach (var el in new UIElement[] { header, current, ui.HoursGrid, ui.DaysGrid, ui.Error })
                    stack.Children.Add(el);
                ui.Root.Child = stack;
                grid.Children.Add(ui.Root);

                // Each place gets its own loop, which is not awaited. The loop receives pageGen
                // and ct for the page that this frame belongs to.
                _ = RunWeatherLoopAsync(ui, settings, place, pageGen, ct);
            }

            return border;
        }

        // ティッカー枠のフレームを生成。左端ラベル + 2本のトラックを AnimTimer で左へ流す
        private UIElement CreateTickerFrame(int x, int y, int w, int h, int z, string textContent, int pageGen, CancellationToken ct)
        {
            var settings = ParseTickerSettings(textContent);
            var ui = new TickerFrameUi();
            ui.Root.Width = w;
            ui.Root.Height = h;
            ui.Root.ClipToBounds = true;
            ui.Root.Background = MakeColorBrush(settings.BgColor, 0xcc, 0, 0, 0);
            Canvas.SetLeft(ui.Root, x);
            Canvas.SetTop(ui.Root, y);
            Panel.SetZIndex(ui.Root, z);

            var dock = new DockPanel();
            ui.Root.Child = dock;
            int labelW = 0;
            if (settings.LabelEnabled)
            {
                // The label width is capped at the frame width, so the scrolling viewport width is
                // never negative.
                labelW = Math.Min(settings.LabelWidth, w);
                UIElement? label = null;
                if (settings.LabelMode == "image")
                {
                    // Candidates are tried in order and the first one that loads becomes the
                    // label. If none load, the text label below is used.
                    foreach (var uri in ResolveTickerLabelImageUris(settings.LabelImageUrl))
                    {
                        BitmapSource? bmp = uri.IsFile ? new BitmapImage(uri) : TryLoadImageFromHttp(uri);
                        if (bmp == null) continue;
                        label = new Image { Source = bmp, Stretch = Stretch.Uniform };
                        break;
                    }
                }
                // The label colour falls back to the ticker font colour when none is set.
                label ??= new TextBlock
                {
                    Text = settings.LabelText,
                    Foreground = MakeTextBrush(settings.LabelFontColor ?? settings.FontColor),
                    FontSize = settings.FontSize,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var labelBox = new Border { Width = labelW, Child = label };
                DockPanel.SetDock(labelBox, Dock.Left);
                dock.Children.Add(labelBox);
            }

            ui.Host.ClipToBounds = true;
            // The two tracks carry copies of the text, one following the other, so the strip can
            // wrap continuously.
            foreach (var tb in new[] { ui.Track1, ui.Track2 })
            {
                tb.FontSize = settings.FontSize;
                tb.Foreground = MakeTextBrush(settings.FontColor);
                tb.FontWeight = FontWeights.Bold;
                ui.Host.Children.Add(tb);
            }
            dock.Children.Add(ui.Host);
            ui.ViewportWidth = w - labelW;
            // Scrolling starts with the text just past the right edge of the viewport.
            ui.X = ui.ViewportWidth;

            ui.AnimTimer.Interval = TimeSpan.FromMilliseconds(16);
            ui.LastTickMs = Environment.TickCount64;
            ui.AnimTimer.Tick += (_, _) =>
            {
                var now = Environment.TickCount64;
                // Movement is based on elapsed milliseconds, so the speed holds even when ticks
                // arrive late. At 120 px/s, a 50 ms gap moves the text 6 px.
                ui.X -= settings.SpeedPxPerSec * (now - ui.LastTickMs) / 1000.0;
                ui.LastTickMs = now;
                // Once the first copy has fully left, X wraps by one text-plus-gap period. This
                // keeps X bounded while the motion looks unbroken.
                if (ui.X <= -(ui.TextWidth + ui.Gap)) ui.X += ui.TextWidth + ui.Gap;
                LayoutTickerTracks(ui, (int)ui.ViewportWidth, h);
            };
            // Added to the page's widget timer list and started here, before the text has loaded.
            _pageWidgetTimers.Add(ui.AnimTimer);
            ui.AnimTimer.Start();

            // Not awaited, so the frame is returned immediately while this task runs.
            _ = RunTickerFrameAsync(ui, settings, ct, pageGen);
            return ui.Root;
        }
    }
}
