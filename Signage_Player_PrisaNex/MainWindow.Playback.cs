/*
 * Drives what the player shows on screen. ShowNextMedia steps through the playlist: images are
 * decoded into ImageFrame and timed by _imageTimer, while videos go to the A/B VLC player, which
 * also preloads the next entry when it is a video. That player reports back through OnVideoEnded
 * and OnVideoFailed, which queue the next ShowNextMedia call on the dispatcher. ApplyScheduleGate
 * decides between playback and standby, and RunWeatherLoopAsync periodically refreshes the weather
 * widget through ApplyWeatherToUi, guarded by _pageGeneration so that a replaced page is never
 * written to. A Ctrl+Shift hotkey handler toggles a status overlay built from the current settings
 * and playback fields, and the fit helpers place images and videos inside their frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using Microsoft.Web.WebView2.Core;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace Signage_Player_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Describes one interrupt item: a key, a file path, a media type that defaults to "video",
        /// a separate video flag, and an optional start/end window.
        /// </summary>
        private sealed class InterruptPlayInfo
        {
            public string Key { get; set; } = "";
            public string Path { get; set; } = "";
            public string MediaType { get; set; } = "video";
            public bool IsVideo { get; set; }
            public DateTime? StartAt { get; set; }
            public DateTime? EndAt { get; set; }
        }
        /// <summary>
        /// Computed once on first use of the type and shared by every window, so the status text
        /// never touches the file system again.
        /// </summary>
        private static readonly string PlayerVersionText = ResolvePlayerVersionText();
        private static readonly System.Windows.Media.FontFamily ClockDigitalFontFamily = LoadClockDigitalFontFamily();
        /// <summary>
        /// Bundled weather icons are looked up in a folder next to the executable, not in the
        /// working directory.
        /// </summary>
        private static readonly string WeatherIconBundledDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weather-icons");
        private static readonly string WeatherBgFileName = "default.jpg";
        /// <summary>
        /// Twelve icon keys, with "unknown" as the catch-all entry.
        /// </summary>
        private static readonly string[] WeatherIconKeys = new[]
        {
            "clear", "partly_cloudy", "cloudy", "fog",
            "rain_light", "rain", "rain_heavy",
            "snow_light", "snow", "snow_heavy",
            "thunder", "unknown"
        };
        /// <summary>
        /// These static caches are shared by all windows and compare keys ignoring case, so "Rain"
        /// and "rain" hit the same entry.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> _weatherIconCache = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ImageBrush> _weatherBgBrushCache = new Dictionary<string, ImageBrush>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _weatherIconMissingOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loops until the token is cancelled: fetch the forecast, push it to the UI on the
        /// dispatcher, then wait. Because the data is passed in as captured arguments, a loop that
        /// outlives its page is kept from touching the new page's widgets only by the pageGen
        /// check.
        /// </summary>
        private async Task RunWeatherLoopAsync(
            WeatherFrameUi ui,
            WeatherWidgetSettings settings,
            string place,
            int pageGen,
            System.Threading.CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var fc = await _weatherClient.GetAsync(place, settings.CacheTtlSec, settings.HoursCount, settings.ForecastDays, ct);
                    // Awaiting the dispatcher operation waits until the UI update has actually
                    // run, so the delay below starts only after the forecast is on screen.
                    await Dispatcher.BeginInvoke(new Action(() => {
                        if (ct.IsCancellationRequested) return;
                        // _pageGeneration changes when a new page is shown, so a stale loop drops
                        // its result instead of writing into detached controls.
                        if (pageGen != _pageGeneration) return;
                        ApplyWeatherToUi(ui, settings, fc);
                    }));
                }
                catch (Exception ex)
                {
                    // On failure the error label is cleared rather than filled, and the message
                    // only goes to the log, so the last good forecast stays visible.
                    await Dispatcher.BeginInvoke(new Action(() => {
                        if (ct.IsCancellationRequested) return;
                        if (pageGen != _pageGeneration) return;
                        ui.Error.Text = "";
                        PlayerLog.Warn("WEATHER", ex.Message);
                    }));
                }

                // The wait is never shorter than 60 s (CacheTtlSec 30 gives 60 s, 300 gives 300
                // s). Cancellation during the delay throws, and the catch turns that into the loop
                // exit.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(60, settings.CacheTtlSec)), ct); } catch { break; }
            }
        }

        /// <summary>
        /// Rebuilds the whole widget from one forecast and must run on the UI thread. Math.Round
        /// uses banker's rounding here, so 21.5 shows as 22℃ but 22.5 also shows as 22℃.
        /// </summary>
        private void ApplyWeatherToUi(WeatherFrameUi ui, WeatherWidgetSettings settings, WeatherForecastClient.WeatherForecast fc)
        {
            ui.TitleMain.Text = "天気";
            ui.TitleSub.Text = fc.Place ?? "";
            ui.Updated.Text = $"{fc.FetchedAtJst:HH:mm} 更新";
            ui.Error.Text = "";

            ui.CurrentTemp.Text = fc.CurrentTempC is null ? "-" : $"{Math.Round(fc.CurrentTempC.Value):0}℃";
            var currentIcon = WeatherForecastClient.MapWeatherCodeToIconKey(fc.CurrentWeatherCode);
            ui.CurrentIcon.Source = LoadWeatherIcon(currentIcon);
            ui.CurrentText.Text = MapWeatherCodeToJaShort(fc.CurrentWeatherCode);

            // Clearing first keeps repeated refreshes from stacking extra hour panels.
            ui.HoursGrid.Children.Clear();

            // A null template means "t1", and input is trimmed and lowercased, so " T3 " becomes
            // "t3", which the next line maps to "t4".
            var tplLocal = (settings.Template ?? "t1").Trim().ToLowerInvariant();
            if (tplLocal == "t3") tplLocal = "t4"; // 後方互換: 旧t3は新t4として扱う

            bool tpl1PremiumLayout = (tplLocal == "t1");
            bool tpl2ClassicLayout = (tplLocal == "t2");
            bool tpl4Layout = (tplLocal == "t4");

            // Only the three known templates force three columns; any other template keeps
            // whatever column count the grid already has.
            if (tpl1PremiumLayout || tpl2ClassicLayout || tpl4Layout) ui.HoursGrid.Columns = 3;

            // One panel per entry in NextHours, with no cap applied here.
            foreach (var hp in fc.NextHours)
            {
                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(2), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                // Time font size by template: t4 18, t1 15, t2 11, anything else 13.
                panel.Children.Add(new TextBlock { Text = hp.TimeJst.ToString("HH:mm"), Foreground = new SolidColorBrush(Color.FromArgb(220, 220,235,250)), FontSize = tpl4Layout ? 18 : tpl1PremiumLayout ? 15 : tpl2ClassicLayout ? 11 : 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                var icon = WeatherForecastClient.MapWeatherCodeToIconKey(hp.WeatherCode);
                // Icons are 51 px for t1, t2 and t4, and 40 px for other templates.
                int iconSize = tpl1PremiumLayout || tpl2ClassicLayout || tpl4Layout ? 51 : 40;
                var iconImg = new Image { Width = iconSize, Height = iconSize, Margin = new Thickness(0,3,0,3), Source = LoadWeatherIcon(icon) };
                panel.Children.Add(iconImg);
                // Temperature font size by template: t1 and t4 20, t2 14, anything else 16. A
                // missing temperature prints "-".
                panel.Children.Add(new TextBlock { Text = hp.TempC is null ? "-" : $"{Math.Round(hp.TempC.Value):0}℃", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = (tpl1PremiumLayout || tpl4Layout) ? 20 : tpl2ClassicLayout ? 14 : 16, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                ui.HoursGrid.Children.Add(panel);
            }

            ui.DaysGrid.Children.Clear();
            // Days are built only while the grid is visible; when it is hidden, the grid stays
            // empty after the Clear above.
            if (ui.DaysGrid.Visibility == System.Windows.Visibility.Visible)
            {
                int idx=0;
                foreach(var d in fc.Days)
                {
                    // At most three days are shown. Each one goes in column idx (0–2), so DaysGrid
                    // needs at least that many columns for them to sit side by side.
                    if (idx >= 3) break;
                    var dp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin=new Thickness(6), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    string dayLabel = idx==0?"今日":idx==1?"明日":"明後日";
                    if (tplLocal == "t4") {
                        // For t4 the relative label is replaced by a month/day date such as "7/3";
                        // if formatting throws, the relative label is kept.
                        try { dayLabel = d.DateJst.ToString("M/d"); } catch { }
                    }
                    dp.Children.Add(new TextBlock { Text = dayLabel, Foreground = new SolidColorBrush(Color.FromArgb(230,220,235,250)), FontWeight = FontWeights.Bold, FontSize = tplLocal == "t4" ? 15 : 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                    var dayIconKey = WeatherForecastClient.MapWeatherCodeToIconKey(d.WeatherCode);
                    int dayIconSize = tplLocal == "t4" ? 51 : 26;
                    dp.Children.Add(new Image { Width = dayIconSize, Height = dayIconSize, Margin = new Thickness(0,3,0,3), Source = LoadWeatherIcon(dayIconKey) });
                    string hi = d.MaxTempC is null ? "-" : $"{Math.Round(d.MaxTempC.Value):0}";
                    string lo = d.MinTempC is null ? "-" : $"{Math.Round(d.MinTempC.Value):0}";
                    // t4 shows only the high, e.g. "25℃"; other templates show "25/18℃", and
                    // missing values print as "-", e.g. "-/18℃".
                    dp.Children.Add(new TextBlock { Text = tplLocal == "t4" ? (hi + "℃") : (hi + "/" + lo + "℃"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = tplLocal == "t4" ? 18 : 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                    Grid.SetColumn(dp, idx);
                    ui.DaysGrid.Children.Add(dp);
                    idx++;
                }
            }
        }

        /// <summary>
        /// 次メディアへ進む（割り込み再生中はそちらを優先）
        /// </summary>
        private void ShowNextMedia(bool tryUsePreload = false, int failedInRow = 0)
        {
            // An active interrupt wins over the playlist. _playlistIndex is left untouched, so
            // normal playback later resumes after the same entry.
            if (TryGetActiveInterrupt(_settingsWatcher.Current, out var interrupt))
            {
                EnsureInterruptPlaying(interrupt);
                return;
            }

            // The stop command or an empty playlist sends the player to standby before anything on
            // the current page is torn down here.
            if (_commandStop || _playlist == null || _playlist.Count == 0)
            {
                PlayerLog.Info("NEXT", "reason=stop");
                ShowStandby();
                return;
            }

            // The previous page is cleared before the next entry is chosen.
            StopAndClearPage();

            // Wraps around: with 3 entries, index 2 advances to 0.
            _playlistIndex = (_playlistIndex + 1) % _playlist.Count;
            var entry = _playlist[_playlistIndex];
            _isPlaying = true;
            _currentPath = entry.Path;
            // These fields feed BuildStatusText and the video callbacks' view of the current item.
            _currentIsVideo = entry.IsVideo;

            var fileName = Path.GetFileName(entry.Path);
            var resolvedFullPath = Path.GetFullPath(entry.Path);
            PlayerLog.Info("PLAY", $"index={_playlistIndex} file={fileName} resolvedFullPath={resolvedFullPath}");

            // Video path: the image is hidden and the A/B player takes over, receiving the end and
            // failure callbacks. tryUsePreload is true only when coming from OnVideoEnded. The
            // early return means the image timer is not restarted for videos.
            if (entry.IsVideo)
            {
                ImageFrame.Visibility = System.Windows.Visibility.Collapsed;
                _vlcAbPlayer?.PlayThis(_playlistIndex, entry.Path, tryUsePreload, OnVideoEnded, OnVideoFailed);

                // With a single-entry playlist the "next" index equals the current one, so the
                // same file is passed for preloading.
                int nextVideoIndex = (_playlistIndex + 1) % _playlist.Count;
                var nextVideo = _playlist[nextVideoIndex];
                if (nextVideo.IsVideo)
                {
                    _vlcAbPlayer?.PreloadNextIfVideo(nextVideoIndex, nextVideo.Path);
                }
                return;
            }

            // OnLoad decodes the whole file inside EndInit and releases the file handle; Freeze
            // makes the bitmap immutable.
            try
            {
                var uri = new Uri(Path.GetFullPath(entry.Path), UriKind.Absolute);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad; // ロック回避
                bi.UriSource = uri;
                bi.EndInit();
                bi.Freeze();
                ImageFrame.Source = bi;
                ImageFrame.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex)
            {
                // failedInRow counts consecutive unreadable images. With 3 entries, failures at
                // counts 0 and 1 recurse, and the third failure gives 2+1 >= 3, so the player goes
                // to standby instead of looping forever.
                PlayerLog.Error("PLAYBACK", ex.ToString());
                _isPlaying = false;
                // 全件読めない時は待機画面へ（次のプレイリスト確認で再試行）
                if (failedInRow + 1 >= _playlist.Count) ShowStandby();
                else ShowNextMedia(false, failedInRow + 1);
                return;
            }

            // Both video players are stopped only after the image loaded, so a failed image never
            // blanks a running video first.
            _vlcAbPlayer?.StopBoth();
            VideoViewA.Visibility = System.Windows.Visibility.Collapsed;
            VideoViewB.Visibility = System.Windows.Visibility.Collapsed;

            // A duration of 0 or less falls back to DefaultImageDurationSec. Stop before Start
            // restarts the countdown, so time left over from the previous item is not carried
            // over.
            _imageTimer.Interval = TimeSpan.FromSeconds(entry.DurationSec > 0 ? entry.DurationSec : DefaultImageDurationSec);
            _imageTimer.Stop();
            _imageTimer.Start();

            // While the image is showing, the next entry is preloaded if it is a video, so it can
            // start without delay when the timer fires.
            int nextIndex = (_playlistIndex + 1) % _playlist.Count;
            var next = _playlist[nextIndex];
            if (next.IsVideo)
            {
                _vlcAbPlayer?.PreloadNextIfVideo(nextIndex, next.Path);
            }

            UpdateStatusOverlayIfVisible();
        }

        /// <summary>
        /// Returns true when playback may continue. A missing schedule file, a failed load with no
        /// current item, and any exception all fail open to true. Only a schedule with no current
        /// item shows standby.
        /// </summary>
        private bool ApplyScheduleGate()
        {
            if (_commandStop)
                return false;

            if (!File.Exists(Path.Combine(App.InstallRoot, "schedule.json")))
                return true;

            bool active;
            try
            {
                bool loaded = _schedule.TryLoad();
                var item = _schedule.GetCurrentItem();
                // If loading fails but GetCurrentItem still returns an item, that item is used; a
                // schedule that loads but has no current item counts as inactive.
                if (!loaded && item == null)
                    return true;

                active = item != null;
            }
            catch
            {
                return true;
            }

            if (!active)
            {
                // _scheduleGateOff makes each transition log once. ShowStandby still runs on every
                // closed check.
                if (!_scheduleGateOff)
                {
                    _scheduleGateOff = true;
                    PlayerLog.Info("SCHEDULE_GATE", "inactive -> standby");
                }
                ShowStandby();
                return false;
            }

            // On the first active check after a closed period, the state file is rewritten with
            // false so it shows playback again.
            if (_scheduleGateOff)
            {
                _scheduleGateOff = false;
                PlayerLog.Info("SCHEDULE_GATE", "active -> resume");
                WritePlayerState(false);
            }
            return true;
        }

        /// <summary>
        /// The VLC player calls this at the end of a video. ShowNextMedia is queued on the
        /// dispatcher rather than called inline, so the callback returns before the next media
        /// starts; true lets the preloaded player be reused.
        /// </summary>
        private void OnVideoEnded(string reason)
        {
            PlayerLog.Info("NEXT", "reason=" + reason);
            _isPlaying = false;
            Dispatcher.BeginInvoke(new Action(() => ShowNextMedia(true)));
            UpdateStatusOverlayIfVisible();
        }

        /// <summary>
        /// Like OnVideoEnded, but passes false, so the next item is not taken from the preload
        /// slot.
        /// </summary>
        private void OnVideoFailed()
        {
            PlayerLog.Info("NEXT", "reason=failed");
            _isPlaying = false;
            Dispatcher.BeginInvoke(new Action(() => ShowNextMedia(false)));
            UpdateStatusOverlayIfVisible();
        }

        private void MainWindow_PreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl and Shift must both be held. Other modifiers such as Alt are not checked, so
            // Ctrl+Shift+Alt+S also toggles.
            if ((System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift))
                != (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift))
            {
                return;
            }

            // Auto-repeat is swallowed, so holding the keys toggles the overlay only once.
            if (e.IsRepeat)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.S)
            {
                e.Handled = true;
                ToggleStatusOverlay();
                return;
            }

            // The suppress flag is written before Shutdown, so that whatever reads
            // AutoStartStatePath sees the exit as deliberate.
            if (e.Key == System.Windows.Input.Key.Q)
            {
                e.Handled = true;
                PlayerLog.Warn("HOTKEY", "Ctrl+Shift+Q でプレイヤー自動終了");
                MarkAutoRestartSuppressed("local_hotkey_ctrl_shift_q");
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// The overlay window is created lazily and only hidden, never closed, so the same instance
        /// is reused on each toggle.
        /// </summary>
        private void ToggleStatusOverlay()
        {
            _statusVisible = !_statusVisible;

                if (_statusVisible)
                {
                    if (_statusWindow == null)
                    {
                        _statusWindow = new StatusOverlayWindow();
                    }

                    if (_statusWindow.Owner == null)
                    {
                        _statusWindow.Owner = this;
                    }

                    // Text is set before positioning and Show, and Topmost is set after Show, so
                    // the overlay comes up current and above the main window.
                    _statusWindow.SetText(BuildStatusText());
                    _statusWindow.PositionTo(this);
                    _statusWindow.Show();
                    _statusWindow.Topmost = true;
                }
                else
                {
                _statusWindow?.Hide();
            }
        }

        private void UpdateStatusOverlayIfVisible()
        {
            // Does nothing while the overlay is hidden, so playback code can call this on every
            // change at no cost.
            if (!_statusVisible || _statusWindow == null)
                return;

            _statusWindow.SetText(BuildStatusText());
            _statusWindow.PositionTo(this);
        }

        // Always-on-top: if another window takes focus, we forcibly re-assert topmost.
        private void EnforceFrontmost()
        {
            // Any failure is ignored. Activate and Focus run only when the window is not already
            // active, and the overlay is made topmost again so it stays above the main window.
            try
            {
                if (!this.Topmost) this.Topmost = true;
                if (!this.IsActive)
                {
                    this.Activate();
                    this.Focus();
                }

                if (_statusVisible && _statusWindow != null)
                {
                    _statusWindow.Topmost = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the executable's ProductVersion, then its FileVersion, then the assembly version,
        /// and finally "unknown". Errors while reading the file fall through to the assembly
        /// version.
        /// </summary>
        private static string ResolvePlayerVersionText()
        {
            try
            {
                var executablePath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(executablePath) && System.IO.File.Exists(executablePath))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                    if (!string.IsNullOrWhiteSpace(versionInfo.ProductVersion))
                    {
                        return versionInfo.ProductVersion!;
                    }

                    if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion))
                    {
                        return versionInfo.FileVersion!;
                    }
                }
            }
            catch
            {
            }

            var fallback = typeof(MainWindow).Assembly.GetName().Version?.ToString();
            return string.IsNullOrWhiteSpace(fallback) ? "unknown" : fallback!;
        }

        /// <summary>
        /// Overwrites the state file with a JSON object holding suppress_auto_restart = true, the
        /// reason, and a local timestamp. A write failure is only logged, so the caller's shutdown
        /// still proceeds.
        /// </summary>
        private void MarkAutoRestartSuppressed(string reason)
        {
            try
            {
                var state = new
                {
                    suppress_auto_restart = true,
                    reason = reason,
                    updated_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                System.IO.File.WriteAllText(AutoStartStatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                PlayerLog.Warn("AUTO_RESTART_SUPPRESS", ex.Message);
            }
        }

        /// <summary>
        /// Builds five lines of text. Auth shows OK when the token is non-blank. Mode reports the
        /// config's page count when there are pages, otherwise the config's playlist count (not
        /// _playlist). Screen and position fall back to the window's own size and placement when
        /// the config value is null.
        /// </summary>
        private string BuildStatusText()
        {
            var cfg = _settingsWatcher.Current;
            var authMark = cfg != null && !string.IsNullOrWhiteSpace(cfg.AuthToken) ? "OK" : "NG";
            var mode = cfg?.Pages?.Count > 0 ? $"PAGES({cfg.Pages.Count})" : $"PLAYLIST({cfg?.Playlist?.Count ?? 0})";
            var playing = _isPlaying ? "PLAYING" : "IDLE";
            var current = _currentPath != null ? Path.GetFileName(_currentPath) : "none";
            return
                $"Status: {cfg?.Status ?? "unknown"}  Auth: {authMark}\n" +
                $"PlayerVersion: {PlayerVersionText}\n" +
                $"Mode: {mode}  Playing: {playing}  Current: {current}\n" +
                $"Screen: {cfg?.ScreenWidth ?? (int)this.Width}x{cfg?.ScreenHeight ?? (int)this.Height}" +
                $"  Pos: {cfg?.ScreenX ?? (int)this.Left},{cfg?.ScreenY ?? (int)this.Top}\n" +
                $"DeviceId: {cfg?.DeviceId ?? "unknown"}";
        }

        // ===================== ページ再生エンジン =====================

        /// <summary>
        /// 画像ページを「枠に入れる」フィットウィンドウ（fit-core.md 準拠・純表示処理）。
        /// 中身は Stretch=None（自然サイズ描画）を固定し、
        /// Image.RenderTransform の ScaleTransform(sx, sy) だけで fit を決める。
        /// fit=uniform が sx == sy の等倍拡縮（絶対に切られない）で、これを基準に、
        /// fit=fit-width(sx = sy = frameW / naturalW)、fit-height(sx = sy = frameH / naturalH)、
        /// fit=fill(sx = frameW / naturalW, sy = frameH / naturalH(独立伸縮)、
        /// fit=fit-fill(過剰拡大 = max(frameW / naturalW, frameH / naturalH)、切れてよい) を扱う。
        /// transform は表示のみ（UI レイアウトを変えない）。枠外の残り領域は黒背景。
        /// </summary>
        private static System.Windows.UIElement CreateFittedImageFrame(int x, int y, int w, int h, int z, string fit, string filePath)
        {
            // ClipToBounds with a black background hides whatever fit-fill or fit-width pushes
            // outside the frame and fills any uncovered area.
            var frame = new Canvas
            {
                Width = w,
                Height = h,
                ClipToBounds = true,
                Background = System.Windows.Media.Brushes.Black
            };

            Canvas.SetLeft(frame, x);
            Canvas.SetTop(frame, y);
            Panel.SetZIndex(frame, z);

            // A missing or unreadable file throws from here or from EndInit; this method does not
            // catch it.
            var uri = new Uri(Path.GetFullPath(filePath), UriKind.Absolute);

            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = uri;
            bi.CacheOption = BitmapCacheOption.OnLoad; // ロック回避
            bi.EndInit();
            bi.Freeze();

            var img = new Image
            {
                Source = bi,
                Stretch = System.Windows.Media.Stretch.None
            };

            ApplyFittedImageToContainer(img, w, h, fit, bi);

            frame.Children.Add(img);
            return frame;
        }

        /// <summary>fit 文字列に応じて Image.RenderTransform + 位置を設定（fit-core 完全準拠）。</summary>
        private static void ApplyFittedImageToContainer(Image image, int w, int h, string fit, BitmapImage bi)
        {
            // A zero pixel size falls back to the frame size, which avoids dividing by zero below.
            var naturalW = bi.PixelWidth > 0 ? (double)bi.PixelWidth : (double)w;
            var naturalH = bi.PixelHeight > 0 ? (double)bi.PixelHeight : (double)h;

            // 単一倍率 = min(frameW / naturalW, frameH / naturalH) ・・・絶対に切られない（等倍拡縮）
            var uniform = Math.Min(w / naturalW, h / naturalH);

            double sx, sy;
            // A null or unknown fit value lands on default and behaves as uniform. Example with a
            // 1920×1080 frame and a 1000×1000 image: uniform = min(1.92, 1.08) = 1.08; fit-fill =
            // 1.92; fill gives sx 1.92 and sy 1.08.
            switch (fit)
            {
                // 幅の都合（frameW / naturalW に合わせる・縦はみ出し許容）
                case "fit-width":
                    sx = sy = w / naturalW;
                    break;

                // 高さの都合（frameH / naturalH に合わせる・横はみ出し許容）
                case "fit-height":
                    sx = sy = h / naturalH;
                    break;

                // 比率保持で見切る・・・短辺補完（max(frameW / naturalW, frameH / naturalH) で等倍拡大・一部切れてよい）
                case "fit-fill":
                    sx = sy = Math.Max(w / naturalW, h / naturalH);
                    break;

                // 歪ませる・独立伸縮（sx = frameW / naturalW, sy = frameH / naturalH・比は失われてよい）
                case "fill":
                    sx = w / naturalW;
                    sy = h / naturalH;
                    break;

                // 絶対に切られない（等倍拡縮・基準）
                case "uniform":
                default:
                    sx = sy = uniform;
                    break;
            }

            image.Source = bi;
            image.Stretch = Stretch.None;
            image.Width = naturalW;
            image.Height = naturalH;
            image.RenderTransform = new ScaleTransform(sx, sy);
            // With the origin at the top-left, the scale grows right and down, which is why the
            // offsets below subtract the scaled size.
            image.RenderTransformOrigin = new System.Windows.Point(0.0, 0.0);

            // Centering example: uniform 1.08 gives 1080×1080, placed at left (1920-1080)/2 = 420
            // and top 0. Fit-fill 1.92 gives top (1080-1920)/2 = -420, and the frame's clip hides
            // the overflow.
            var visualW = naturalW * sx;
            var visualH = naturalH * sy;
            Canvas.SetLeft(image, (w - visualW) / 2.0);
            Canvas.SetTop(image, (h - visualH) / 2.0);
        }

        /// <summary>VLC 動画のアスペクト比を表示領域の frameW:frameH に合わせる（fit の値によらず同じ）。</summary>
        private static void ApplyVideoFit(MediaPlayer player, int frameW, int frameH, string fit)
        {
            try
            {
                // The ratio is passed unreduced, e.g. a 1280×720 frame gives "1280:720".
                player.AspectRatio = $"{frameW}:{frameH}";
            }
            catch
            {
                // Ignore unsupported aspect ratio overrides on some VLC builds.
            }
        }

        /// <summary>VLC 再生を VideoView の Loaded 後に開始（コールバック保険が保障されないバージョンでの黒画面対策）。</summary>
        private void StartVlcPlaybackAfterLoaded(VideoView view, MediaPlayer player)
        {
            // Play always goes through the dispatcher and never runs inline: at Render priority
            // when the view is already loaded, otherwise after its Loaded event.
            void Play() => player.Play();
            if (view.IsLoaded)
                Dispatcher.BeginInvoke(Play, System.Windows.Threading.DispatcherPriority.Render);
            else
            {
                // The handler is declared null first so the lambda can unsubscribe itself, making
                // it fire only once.
                RoutedEventHandler? handler = null;
                handler = (_, _) =>
                {
                    view.Loaded -= handler!;
                    Dispatcher.BeginInvoke(Play, System.Windows.Threading.DispatcherPriority.Loaded);
                };
                view.Loaded += handler;
            }
        }

        /// <summary>
        /// Clock widget options with their default values.
        /// </summary>
        private sealed class ClockWidgetSettings
        {
            public string DesignTemplate { get; set; } = "sprite_v2_t1";
            public string FontColor { get; set; } = "#ffffff";
            public string BgColor { get; set; } = "#00000000";
        }

        // ===================== Ticker（複数フレーム対応） =====================

        private sealed class TickerWidgetSettings
        {
            public string SepFontColor { get; set; } = null!;
            public bool LabelEnabled { get; set; }
            public string LabelFontColor { get; set; } = null!;
            public int? TitleFontSize { get; set; }
            public string? TitleFontColor { get; set; }
            public int? SourceFontSize { get; set; }
            public int? DescFontSize { get; set; }
            public string? DescFontColor { get; set; }
            public string RssUrl { get; set; } = "";
            /// <summary>
            /// 10800 seconds is a refresh every three hours.
            /// </summary>
            public int RefreshSec { get; set; } = 10800;
            public string Sep { get; set; } = " | 次のニュース | ";
            public int MaxItems { get; set; } = 20;
            public string ContentMode { get; set; } = "title_desc"; // title_only | title_desc | title_source_desc
            public int DescMaxLen { get; set; } = 60;
            public int SpeedPxPerSec { get; set; } = 120;
            public int FontSize { get; set; } = 36;
            public string FontColor { get; set; } = "#ffffff";
            public string BgColor { get; set; } = "#000000cc";
            public string LabelMode { get; set; } = "image"; // none | text | image
            public string LabelText { get; set; } = "NEWS";
            // Worker 静的配信パスに載っているファイル名と一致させる（news_topics → 404 多発）
            public string LabelImageUrl { get; set; } = "/prisanex/image/news_topix.title.png";
            public int LabelWidth { get; set; } = 160;
        }

        private sealed partial class TickerFrameUi
        {
            public double ViewportWidth { get; set; }
            public double TextWidth { get; set; }
            public double X { get; set; }
            public long LastTickMs { get; set; }
        }
    }
}
