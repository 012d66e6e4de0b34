/*
 * Advances a signage player to its next page and builds that page's frames on PageCanvas.
 * ShowNextPage defers to an active interrupt, shows standby when stopped or when there are no
 * pages, and otherwise clears the previous page. It then raises a generation number, makes a new
 * cancellation token, and creates a visual for each frame: image, slideshow, frame playlist,
 * weather, ticker, clock, HTML or video. Each visual goes into page-level lists. Video frames are
 * collected and started only after every frame exists. The page timer is then armed, and an HTML
 * frame's mode can override it. ParseClockSettings turns a clock frame's JSON payload into
 * ClockWidgetSettings, keeping defaults for anything missing or malformed.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Signage_Player_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks the next page index with wrap-around, rebuilds the canvas for that page and
        /// restarts _pageTimer with the page duration. It reads _pages, _pageIndex, _isPlaying and
        /// _commandStop, and writes _pageIndex, _isPlaying, _pageGeneration, _pageWidgetCts and
        /// _activeHtmlCfg.
        /// </summary>
        private void ShowNextPage()
        {
            // 割り込みはページより優先する。
            if (TryGetActiveInterrupt(_settingsWatcher.Current, out var interrupt))
            {
                // The page index is left unchanged here, so the next call after the interrupt
                // advances from the same position.
                EnsureInterruptPlaying(interrupt);
                return;
            }

            // The property pattern covers both a null list and an empty one, so either case falls
            // through to standby.
            if (_commandStop || _pages is not { Count: > 0 })
            {
                PlayerLog.Info("PAGE_END", "reason=stop");
                ShowStandby();
                return;
            }

            // The modulo wraps past the last page. With three pages, index 2 gives 0, and an index
            // of -1 gives 0 for the first page.
            var next = (_pageIndex + 1) % _pages.Count;
            // 単一ページのループ: 同じページを描き直さず、ページタイマーだけ再始動する。
            if (_pages.Count == 1 && _isPlaying && _pageIndex >= 0 && next == _pageIndex)
            {
                // Reaching this point means the one page is already on screen, so its frames,
                // players and widgets keep running untouched.
                var singlePage = _pages[_pageIndex];
                // A zero or negative duration falls back to 10 seconds, the same default used for
                // a freshly built page below.
                var pageSec = singlePage.PageDurationSec > 0 ? singlePage.PageDurationSec : 10;
                _pageTimer.Interval = TimeSpan.FromSeconds(pageSec);
                // Stopping before starting restarts the countdown from now rather than continuing
                // the previous interval.
                _pageTimer.Stop();
                _pageTimer.Start();
                return;
            }

            // The index is committed before the frames are built, so a frame that fails to build
            // does not stop the page from counting as shown.
            _pageIndex = next;
            var capturedPage = _pages[_pageIndex];
            PlayerLog.Info("PAGE_START", $"index={_pageIndex} page_id={capturedPage.PageId} duration_sec={capturedPage.PageDurationSec}");

            // Playlist callbacks created below check _isPlaying before acting, so it must be true
            // before the first playCurrent call runs.
            _isPlaying = true;
            // The image timer, the A/B player pair and the full-screen image and video views are
            // hidden and stopped, so only PageCanvas content is visible for this page.
            _imageTimer.Stop();
            _vlcAbPlayer?.StopBoth();
            VideoViewA.Visibility = Visibility.Collapsed;
            VideoViewB.Visibility = Visibility.Collapsed;
            ImageFrame.Visibility = Visibility.Collapsed;
            ImageFrame.Source = null;

            // Clearing happens before the generation bump and before any frame of the new page is
            // added to _pageElements and the other page lists.
            StopAndClearPage();

            // Weather, ticker and clock builders receive this generation and token, and HTML
            // handlers capture the generation, so work started for this page can be told apart
            // from work for later pages.
            _pageGeneration++;
            _pageWidgetCts = new System.Threading.CancellationTokenSource();
            var currentGen = _pageGeneration;
            var widgetCt = _pageWidgetCts.Token;

            // audioAssigned is captured by the playlist closures, so it keeps changing after this
            // method returns, whenever a playlist item turns out to be a video.
            bool audioAssigned = false;
            // videoCount limits plain video frames to two per page. Later ones are skipped with a
            // too_many_videos log.
            int videoCount = 0;
            // Video players are collected here and started only after the loop, so two of them can
            // be started together.
            var videoPlayers = new List<(VideoView View, LibVLCSharp.Shared.MediaPlayer Player)>();
            // ページにフレームプレイリストがあれば、通常の video フレームは音を出さない。
            bool anyFramePlaylist = capturedPage.Frames.Any(fr =>
            {
                if (fr == null) return false;
                // A frame counts as a playlist if its Type, trimmed and case-folded, is
                // frame_playlist or playlist, or if its JSON widget names one of those.
                var frType = (fr.Type ?? "").Trim().ToLowerInvariant();
                if (frType == "frame_playlist" || frType == "playlist") return true;
                var frContent = (fr.TextContent ?? "").Trim();
                // Only text starting with "{" is parsed. Text that fails to parse counts as not a
                // playlist instead of throwing.
                if (!frContent.StartsWith("{", StringComparison.Ordinal)) return false;
                try
                {
                    using var frDoc = JsonDocument.Parse(frContent);
                    if (frDoc.RootElement.ValueKind != JsonValueKind.Object) return false;
                    if (!frDoc.RootElement.TryGetProperty("widget", out var frWidget) ||
                        frWidget.ValueKind != JsonValueKind.String) return false;
                    var widgetName = (frWidget.GetString() ?? "").Trim().ToLowerInvariant();
                    return widgetName == "frame_playlist" || widgetName == "playlist";
                }
                catch
                {
                    return false;
                }
            });
            // Each frame type has its own try/catch, so a frame that fails to build is logged and
            // the remaining frames are still built.
            foreach (var frame in capturedPage.Frames)
            {
                // Null entries in Frames are skipped silently.
                if (frame == null) continue;
                var type = frame.Type ?? "";
                var typeNorm = type.Trim().ToLowerInvariant();
                // 管理画面で Type が date/weather/ticker（大文字小文字の違いなど）で保存されても、TextContent JSON の widget で描画する。
                try
                {
                    // Example: Type "Clock" with TextContent {"widget":"weather"} yields typeNorm
                    // "weather". An unknown widget value leaves the Type-derived value in place.
                    var tc = (frame.TextContent ?? "").Trim();
                    if (tc.StartsWith("{", StringComparison.Ordinal))
                    {
                        using var doc = JsonDocument.Parse(tc);
                        var root = doc.RootElement;
                        if (root.ValueKind == JsonValueKind.Object &&
                            root.TryGetProperty("widget", out var wEl) &&
                            wEl.ValueKind == JsonValueKind.String)
                        {
                            var widget = (wEl.GetString() ?? "").Trim().ToLowerInvariant();
                            // slideshow is renamed to image_slideshow, and both playlist names
                            // collapse to frame_playlist, matching the branch names below.
                            if (widget == "weather" || widget == "clock" || widget == "ticker" || widget == "text")
                                typeNorm = widget;
                            else if (widget == "slideshow")
                                typeNorm = "image_slideshow";
                            else if (widget == "frame_playlist" || widget == "playlist")
                                typeNorm = "frame_playlist";
                        }
                    }
                }
                catch
                {
                    // JSON が壊れていても、元の Type の値で続ける。
                }

                // These canvas coordinates and sizes are passed unchanged to every frame builder
                // and container.
                var x = frame.X;
                var y = frame.Y;
                var w = frame.W;
                var h = frame.H;

                if (typeNorm == "image")
                {
                    try
                    {
                        // Relative names are resolved against MediaBase. A null File makes
                        // Path.Combine throw, which the catch below logs as FRAME_FAIL.
                        var path = Path.IsPathRooted(frame.File) ? frame.File : Path.Combine(MediaBase, frame.File);
                        // A missing Fit means "uniform". The value is trimmed and lower-cased
                        // before being passed on.
                        var fit = (frame.Fit ?? "uniform").Trim().ToLowerInvariant();
                        var container = CreateFittedImageFrame(x, y, w, h, frame.Z, fit, path);
                        PageCanvas.Children.Add(container);
                        _pageElements.Add(container);
                        PlayerLog.Info("FRAME_START", $"page={capturedPage.PageId} frame={frame.FrameId} type=image file={Path.GetFileName(path)} fit={fit}");
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else if (typeNorm == "image_slideshow")
                {
                    try
                    {
                        var fit = (frame.Fit ?? "uniform").Trim().ToLowerInvariant();
                        // Files is copied so later changes to the model do not affect the running
                        // slideshow. If Files is empty, a single File becomes a one-image
                        // slideshow.
                        var files = frame.Files != null ? new List<string>(frame.Files) : new List<string>();
                        if (files.Count == 0 && !string.IsNullOrWhiteSpace(frame.File))
                        {
                            files.Add(frame.File);
                        }

                        if (files.Count == 0)
                        {
                            PlayerLog.Warn("FRAME_SKIP", $"page={capturedPage.PageId} frame={frame.FrameId} reason=empty_slideshow");
                            // continue inside the try still moves on to the next frame of the
                            // outer loop.
                            continue;
                        }

                        var resolved = new List<string>();
                        foreach (var f in files)
                        {
                            // Blank entries are dropped and relative ones resolved. Files are not
                            // checked for existence here, so a missing file only fails when its
                            // slide is shown.
                            if (string.IsNullOrWhiteSpace(f)) continue;
                            var p = Path.IsPathRooted(f) ? f : Path.Combine(MediaBase, f);
                            resolved.Add(p);
                        }

                        if (resolved.Count == 0)
                        {
                            PlayerLog.Warn("FRAME_SKIP", $"page={capturedPage.PageId} frame={frame.FrameId} reason=empty_slideshow_paths");
                            continue;
                        }

                        // The container clips to the frame's bounds on a black background. The
                        // Image has Stretch None, leaving sizing to ApplyFittedImageToContainer.
                        var container = new Canvas
                        {
                            Width = w,
                            Height = h,
                            ClipToBounds = true,
                            Background = Brushes.Black
                        };
                        Canvas.SetLeft(container, x);
                        Canvas.SetTop(container, y);
                        Panel.SetZIndex(container, frame.Z);

                        var image = new Image
                        {
                            Stretch = Stretch.None
                        };
                        container.Children.Add(image);
                        PageCanvas.Children.Add(container);
                        _pageElements.Add(container);

                        // idx is shared by showCurrent and the timer tick through closure capture
                        // and is the only slideshow position state.
                        var idx = 0;
                        Action showCurrent = () =>
                        {
                            // Resets an out-of-range position to the first slide before indexing.
                            if (idx < 0 || idx >= resolved.Count) idx = 0;
                            var path = resolved[idx];
                            try
                            {
                                var uri = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                                var bmp = new BitmapImage();
                                bmp.BeginInit();
                                bmp.UriSource = uri;
                                // OnLoad reads the whole image during EndInit, so the file is not
                                // held open. Freeze makes the bitmap immutable.
                                bmp.CacheOption = BitmapCacheOption.OnLoad;
                                bmp.EndInit();
                                bmp.Freeze();
                                ApplyFittedImageToContainer(image, w, h, fit, bmp);
                                PlayerLog.Info("FRAME_START",
                                    $"page={capturedPage.PageId} frame={frame.FrameId} type=image_slideshow file={Path.GetFileName(path)} fit={fit}");
                            }
                            catch (Exception imgEx)
                            {
                                PlayerLog.Warn("FRAME_FAIL",
                                    $"page={capturedPage.PageId} frame={frame.FrameId} type=image_slideshow file={Path.GetFileName(path)} err={imgEx.Message}");
                            }
                        };
                        // The first slide is shown immediately instead of waiting for the first
                        // tick.
                        showCurrent();

                        // Every slide is shown for a fixed 5 seconds. With three files the order
                        // is 0, 1, 2, 0, and a full cycle takes 15 seconds.
                        var t = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(5)
                        };
                        t.Tick += (_, _) =>
                        {
                            idx = (idx + 1) % resolved.Count;
                            showCurrent();
                        };
                        // The timer is kept in _pageImageTimers, the page-level list of slideshow
                        // timers.
                        _pageImageTimers.Add(t);
                        t.Start();
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else if (typeNorm == "frame_playlist" || typeNorm == "playlist")
                {
                    try
                    {
                        var fit = (frame.Fit ?? "uniform").Trim().ToLowerInvariant();
                        // The items are copied into a local list, and an empty playlist skips the
                        // frame.
                        var items = frame.PlaylistItems != null ? new List<PageFrameModel.FramePlaylistItemModel>(frame.PlaylistItems) : new List<PageFrameModel.FramePlaylistItemModel>();
                        if (items.Count == 0)
                        {
                            PlayerLog.Warn("FRAME_SKIP", $"page={capturedPage.PageId} frame={frame.FrameId} reason=empty_frame_playlist");
                            continue;
                        }

                        var container = new Canvas
                        {
                            Width = w,
                            Height = h,
                            ClipToBounds = true,
                            Background = Brushes.Black
                        };
                        Canvas.SetLeft(container, x);
                        Canvas.SetTop(container, y);
                        Panel.SetZIndex(container, frame.Z);

                        // The image starts collapsed. Each item makes either the image or the
                        // video view visible, never both.
                        var image = new Image
                        {
                            Stretch = Stretch.None,
                            Visibility = Visibility.Collapsed
                        };
                        container.Children.Add(image);

                        // One LibVLC instance is created lazily and shared by every page player.
                        // Video frames below reuse the same instance.
                        if (_vlcPages == null)
                        {
                            _vlcPages = new LibVLC("--no-video-title-show", "--quiet");
                        }

                        // A single MediaPlayer per playlist frame is reused for every video item
                        // in it.
                        var player = new LibVLCSharp.Shared.MediaPlayer(_vlcPages);
                        var view = new VideoView
                        {
                            MediaPlayer = player,
                            Width = w,
                            Height = h,
                            Visibility = Visibility.Collapsed
                        };
                        // Fit is applied once to the player and holds for every video item in this
                        // playlist.
                        ApplyVideoFit(player, w, h, fit);

                        container.Children.Add(view);
                        PageCanvas.Children.Add(container);
                        _pageElements.Add(container);
                        _pageFramePlaylistPlayers.Add(player);

                        // ft times image items and the short skip after an empty item. It is
                        // one-shot, because every path stops it before restarting.
                        var ft = new System.Windows.Threading.DispatcherTimer();
                        _pageFramePlaylistTimers.Add(ft);

                        // idx and ownsAudio are per playlist frame, while audioAssigned is shared
                        // by the whole page.
                        var idx = 0;
                        var ownsAudio = false;

                        Action playCurrent = () =>
                        {
                            // Stops advancing once the page is no longer playing, so late timer
                            // ticks or player events do nothing.
                            if (!_isPlaying) return;
                            if (idx < 0 || idx >= items.Count) idx = 0;
                            var item = items[idx];
                            var file = item?.File ?? "";
                            if (string.IsNullOrWhiteSpace(file))
                            {
                                // 空の項目は飛ばす（Tick ですぐ次へ進む）
                                ft.Stop();
                                ft.Interval = TimeSpan.FromMilliseconds(100);
                                ft.Start();
                                return;
                            }

                            var path = Path.IsPathRooted(file) ? file : Path.Combine(MediaBase, file);
                            var itemType = (item?.Type ?? "").Trim().ToLowerInvariant();
                            // An item is a video if its Type is "video" or its extension is a
                            // known video one. For example, Type "" with "clip.MOV" gives
                            // extension "mov", so it plays as video.
                            var video = itemType == "video";
                            if (!video)
                            {
                                var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
                                video = ext is "mp4" or "webm" or "avi" or "wmv" or "mov" or "m4v" or "mkv";
                            }

                            // Stopping ft first keeps an earlier image timer from firing while a
                            // video plays.
                            ft.Stop();

                            if (video)
                            {
                                try { player.Stop(); } catch { }

                                // A new Media is made for each video item and kept in
                                // _pageFramePlaylistMedias.
                                var media = new LibVLCSharp.Shared.Media(_vlcPages, path, FromType.FromPath);
                                _pageFramePlaylistMedias.Add(media);
                                player.Media = media;

                                // The first playlist to start a video takes the page's audio and
                                // keeps it for its later videos. With playlists A and B, if A
                                // starts a video first, A plays at 100 and B at 0.
                                var useAudio = ownsAudio || !audioAssigned;
                                if (useAudio) audioAssigned = ownsAudio = true;
                                player.Volume = useAudio ? 100 : 0;

                                image.Visibility = Visibility.Collapsed;
                                view.Visibility = Visibility.Visible;
                                // Playback is handed to StartVlcPlaybackAfterLoaded with the view,
                                // as with plain page video frames.
                                StartVlcPlaybackAfterLoaded(view, player);
                            }
                            else
                            {
                                // An image item stops the player so a previous video neither keeps
                                // playing nor stays visible behind the image.
                                try { player.Stop(); } catch { }
                                view.Visibility = Visibility.Collapsed;
                                try
                                {
                                    var uri = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                                    var bmp = new BitmapImage();
                                    bmp.BeginInit();
                                    bmp.UriSource = uri;
                                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                                    bmp.EndInit();
                                    bmp.Freeze();
                                    ApplyFittedImageToContainer(image, w, h, fit, bmp);
                                    image.Visibility = Visibility.Visible;
                                }
                                catch (Exception imgEx)
                                {
                                    PlayerLog.Warn("FRAME_FAIL",
                                        $"page={capturedPage.PageId} frame={frame.FrameId} type=frame_playlist file={Path.GetFileName(path)} err={imgEx.Message}");
                                }

                                // A missing, zero or negative item duration uses
                                // DefaultImageDurationSec. The timer is still started after a load
                                // failure, so a broken image is passed over after that time.
                                var sec = item?.DurationSec ?? 0;
                                if (sec <= 0) sec = DefaultImageDurationSec;
                                ft.Interval = TimeSpan.FromSeconds(sec);
                                ft.Start();
                            }
                        };

                        // VLC raises EndReached off the UI thread, so advancing is posted to the
                        // Dispatcher. With three items, index 2 wraps to 0.
                        player.EndReached += (_, _) =>
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!_isPlaying) return;
                                ft.Stop();
                                idx = (idx + 1) % items.Count;
                                playCurrent();
                            }));
                        };
                        // A playback error is logged and the playlist moves to the next item, the
                        // same way a normal end does.
                        player.EncounteredError += (_, _) =>
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!_isPlaying) return;
                                PlayerLog.Warn("FRAME_FAIL",
                                    $"page={capturedPage.PageId} frame={frame.FrameId} type=frame_playlist reason=video_error file={Path.GetFileName(items[idx]?.File ?? "")}");
                                ft.Stop();
                                idx = (idx + 1) % items.Count;
                                playCurrent();
                            }));
                        };

                        // Fires for image durations and the 100 ms skip. It stops itself first so
                        // it runs only once per item.
                        ft.Tick += (_, _) =>
                        {
                            ft.Stop();
                            if (!_isPlaying) return;
                            idx = (idx + 1) % items.Count;
                            playCurrent();
                        };

                        // The first item starts right away, while the page is still being built.
                        playCurrent();
                        PlayerLog.Info("FRAME_START", $"page={capturedPage.PageId} frame={frame.FrameId} type=frame_playlist items={items.Count}");
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else if (typeNorm == "weather")
                {
                    try
                    {
                        // Weather, ticker and clock widgets all get the page's generation and
                        // token. raw_type in the log records the original Type when the JSON
                        // widget overrode it.
                        var panel = CreateWeatherFrame(x, y, w, h, frame.Z, frame.TextContent, currentGen, widgetCt);
                        PageCanvas.Children.Add(panel);
                        _pageElements.Add(panel);
                        PlayerLog.Info("FRAME_START", $"page={capturedPage.PageId} frame={frame.FrameId} type=weather raw_type={type}");
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else if (typeNorm == "ticker")
                {
                    try
                    {
                        var panel = CreateTickerFrame(x, y, w, h, frame.Z, frame.TextContent, currentGen, widgetCt);
                        PageCanvas.Children.Add(panel);
                        _pageElements.Add(panel);
                        PlayerLog.Info("FRAME_START", $"page={capturedPage.PageId} frame={frame.FrameId} type=ticker raw_type={type}");
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else if (typeNorm == "clock")
                {
                    try
                    {
                        var panel = CreateClockFrame(x, y, w, h, frame.Z, frame.TextContent, currentGen, widgetCt);
                        PageCanvas.Children.Add(panel);
                        _pageElements.Add(panel);
                        PlayerLog.Info("FRAME_START", $"page={capturedPage.PageId} frame={frame.FrameId} type=clock raw_type={type}");
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else if (typeNorm == "html")
                {
                    try
                    {
                        // The HTML frame's mode, entry, media id and timeouts come from its
                        // TextContent.
                        var cfg = HtmlFrameConfig.Parse(frame.TextContent);
                        // The content folder is named after File without its extension. For
                        // example, "menu.zip" maps to content/html/menu under App.InstallRoot.
                        var extractRoot = Path.Combine(
                            App.InstallRoot,
                            "content",
                            "html",
                            Path.GetFileNameWithoutExtension(frame.File));
                        // A frame without a File, or whose folder lacks the extraction marker
                        // file, is skipped instead of loading partial content.
                        if (string.IsNullOrWhiteSpace(frame.File) ||
                            !File.Exists(Path.Combine(extractRoot, ".prisanex_extracted")))
                        {
                            PlayerLog.Warn("FRAME_SKIP", $"page={capturedPage.PageId} frame={frame.FrameId} reason=html_not_extracted file={frame.File}");
                            continue;
                        }

                        // The settings getter is passed rather than the current settings object,
                        // so the host reads the settings in effect whenever it calls it.
                        var host = new HtmlFrameHost(extractRoot, cfg.Entry, cfg.MediaId, () => _settingsWatcher.Current);
                        Canvas.SetLeft(host.View, x);
                        Canvas.SetTop(host.View, y);
                        host.View.Width = w;
                        host.View.Height = h;
                        Panel.SetZIndex(host.View, frame.Z);
                        PageCanvas.Children.Add(host.View);
                        _pageElements.Add(host.View);
                        _pageHtmlHosts.Add(host);
                        // When a page has several HTML frames, the last one built decides the page
                        // timer handling after the loop.
                        _activeHtmlCfg = cfg;

                        // The generation is captured so OnHtmlInteraction and OnHtmlEnded receive
                        // the page generation the host belonged to, even if the events fire after
                        // a page change.
                        var gen = currentGen;
                        host.Interaction += () => Dispatcher.BeginInvoke(new Action(() => OnHtmlInteraction(gen)));
                        host.Ended += () => Dispatcher.BeginInvoke(new Action(() => OnHtmlEnded(gen)));
                        // StartAsync is not awaited. The continuation runs on the UI context and
                        // only logs a fault.
                        _ = host.StartAsync().ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                                PlayerLog.Error("HTML_FAIL", t.Exception?.GetBaseException().ToString() ?? "unknown");
                        }, TaskScheduler.FromCurrentSynchronizationContext());

                        PlayerLog.Info("FRAME_START", $"page={capturedPage.PageId} frame={frame.FrameId} type=html file={frame.File} mode={cfg.Mode}");
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else if (typeNorm == "video")
                {
                    // Only the first two video frames of a page are built. Further ones are logged
                    // and skipped.
                    if (videoCount >= 2)
                    {
                        PlayerLog.Warn("FRAME_SKIP", $"page={capturedPage.PageId} frame={frame.FrameId} reason=too_many_videos");
                        continue;
                    }

                    // The count is raised before the try, so a frame that throws while being built
                    // still uses up one of the two slots.
                    videoCount++;
                    try
                    {
                        if (_vlcPages == null)
                        {
                            _vlcPages = new LibVLC("--no-video-title-show", "--quiet");
                        }
                        // The player and view are created now, but playback starts only after the
                        // loop, once all frames exist.
                        var player = new LibVLCSharp.Shared.MediaPlayer(_vlcPages);

                        var view = new VideoView
                        {
                            MediaPlayer = player,
                            Visibility = Visibility.Visible
                        };

                        Canvas.SetLeft(view, x);
                        Canvas.SetTop(view, y);
                        view.Width = w;
                        view.Height = h;
                        Panel.SetZIndex(view, frame.Z);

                        PageCanvas.Children.Add(view);
                        _pageElements.Add(view);
                        _pagePlayers.Add(player);
                        // The position in videoPlayers decides which pair becomes the first and
                        // second argument of the simultaneous start.
                        videoPlayers.Add((view, player));

                        var path = Path.IsPathRooted(frame.File) ? frame.File : Path.Combine(MediaBase, frame.File);
                        var fit = (frame.Fit ?? "uniform").Trim().ToLowerInvariant();
                        ApplyVideoFit(player, w, h, fit);
                        // フレームプレイリストが無いときだけ、オーディオ=ON の最初の video フレームが音を出す。
                        var useAudio = !anyFramePlaylist && frame.Audio && !audioAssigned;
                        if (useAudio) audioAssigned = true;
                        // VLC の Volume は 0〜100。ミュートは 0（ループするフレームも同じ方針）。
                        player.Volume = useAudio ? 100 : 0;

                        // Loop mode is matched case-insensitively. Any other value lets the video
                        // stop at its end.
                        if (string.Equals(frame.LoopMode, "loop", StringComparison.OrdinalIgnoreCase))
                        {
                            // 安定したループ: playlist ではなく、EndReached で Stop してから同じファイルで Media を作り直して再生
                            player.EndReached += (_, _) =>
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        player.Stop();
                                        var media2 = new Media(_vlcPages, path, FromType.FromPath);
                                        _pageMedias.Add(media2);
                                        player.Media = media2;
                                        StartVlcPlaybackAfterLoaded(view, player);
                                    }
                                    catch (Exception loopEx)
                                    {
                                        PlayerLog.Warn("FRAME_LOOP", loopEx.Message);
                                    }
                                }));
                            };
                        }

                        // Media は EndReached のラムダの外で 1 回だけ作り、ページの片付け（StopAndClearPage）まで持つ。
                        var media = new Media(_vlcPages, path, FromType.FromPath);
                        _pageMedias.Add(media);
                        player.Media = media;

                        PlayerLog.Info("FRAME_START", $"page={capturedPage.PageId} frame={frame.FrameId} type=video file={Path.GetFileName(path)} audio={(useAudio?1:0)} loop_mode={frame.LoopMode} fit={fit}");
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("FRAME_FAIL", ex.ToString());
                    }
                }
                else
                {
                    PlayerLog.Warn("FRAME_SKIP", $"page={capturedPage.PageId} frame={frame.FrameId} reason=unsupported_type type={frame.Type ?? ""}");
                }
            }

            // Anything other than "sync", including null, is treated as "simul". The mode matters
            // only when two videos are present.
            var syncMode = (capturedPage.SyncMode ?? "simul").Trim().ToLowerInvariant();
            if (syncMode != "sync") syncMode = "simul";

            // One video starts alone. Two start through StartTwoVideosSimultaneously, and only
            // sync mode also starts _videoSyncTimer.
            if (videoPlayers.Count == 1)
            {
                StartVlcPlaybackAfterLoaded(videoPlayers[0].View, videoPlayers[0].Player);
            }
            else if (videoPlayers.Count >= 2)
            {
                StartTwoVideosSimultaneously(
                    videoPlayers[0].View,
                    videoPlayers[0].Player,
                    videoPlayers[1].View,
                    videoPlayers[1].Player);
                if (syncMode == "sync")
                {
                    _videoSyncTimer.Start();
                }
            }

            // The page timer is armed here for every page. A zero or negative duration falls back
            // to 10 seconds.
            var pageDuration = capturedPage.PageDurationSec > 0 ? capturedPage.PageDurationSec : 10;
            _pageTimer.Interval = TimeSpan.FromSeconds(pageDuration);
            _pageTimer.Stop();
            _pageTimer.Start();

            // Example: mode "attract" with IdleTimeoutSec 30 and MaxSec 300 makes the page timer
            // 30 seconds and the max timer 300 seconds. Mode "fixed" keeps the page duration and
            // starts no max timer. Mode strings are compared case-sensitively.
            if (_activeHtmlCfg != null)
            {
                if (_activeHtmlCfg.Mode == "attract")
                {
                    _pageTimer.Stop();
                    _pageTimer.Interval = TimeSpan.FromSeconds(_activeHtmlCfg.IdleTimeoutSec);
                    _pageTimer.Start();
                }
                // Every mode except "fixed", attract included, arms _htmlMaxTimer with MaxSec.
                if (_activeHtmlCfg.Mode != "fixed")
                {
                    _htmlMaxTimer.Stop();
                    _htmlMaxTimer.Interval = TimeSpan.FromSeconds(_activeHtmlCfg.MaxSec);
                    _htmlMaxTimer.Start();
                }
            }

            // Runs last, so the status overlay reflects the new page index and frames.
            UpdateStatusOverlayIfVisible();
        }

        /// <summary>
        /// Starts from a default ClockWidgetSettings and overrides fields only from a valid JSON
        /// object. A missing widget property is accepted, but any widget other than clock returns
        /// the defaults.
        /// </summary>
        private static ClockWidgetSettings ParseClockSettings(string? raw)
        {
            var cfg = new ClockWidgetSettings();
            // Null, blank or non-JSON text returns the defaults without parsing.
            if (string.IsNullOrWhiteSpace(raw)) return cfg;
            var t = raw.Trim();
            if (!t.StartsWith("{")) return cfg;

            try
            {
                using var doc = JsonDocument.Parse(t);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return cfg;
                if (root.TryGetProperty("widget", out var wid) && wid.ValueKind == JsonValueKind.String)
                {
                    var w = (wid.GetString() ?? "").Trim().ToLowerInvariant();
                    if (w != "clock") return cfg;
                }

                // design_template, font_color and bg_color each override only when present as a
                // non-blank string. For example, {"widget":"clock","font_color":" "} leaves
                // FontColor at its default.
                if (root.TryGetProperty("design_template", out var dt) && dt.ValueKind == JsonValueKind.String)
                {
                    var v = (dt.GetString() ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(v)) cfg.DesignTemplate = v;
                }
                if (root.TryGetProperty("font_color", out var fc) && fc.ValueKind == JsonValueKind.String)
                {
                    var v = (fc.GetString() ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(v)) cfg.FontColor = v;
                }
                if (root.TryGetProperty("bg_color", out var bc) && bc.ValueKind == JsonValueKind.String)
                {
                    var v = (bc.GetString() ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(v)) cfg.BgColor = v;
                }
            }
            catch
            {
                // ignore invalid payload
            }

            // Fields set before a parse exception stay in place. Malformed JSON fails while
            // parsing, so in that case every field keeps its default.
            return cfg;
        }
    }
}
