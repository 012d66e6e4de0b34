/*
 * Runs the full-screen signage window. It reads settings from a watched appsettings.json under the
 * install root and decides what to show on every settings change and every 5 seconds.
 * UpdateFromPlaylist chooses in a fixed order: a stop command, then an active interrupt, then the
 * schedule gate, then page playback, then a plain file playlist. It restarts playback only when
 * the list content changed or a restart is forced. An interrupt takes over the video views or the
 * image frame and is rechecked each second; when it ends or fails, the window goes to standby and
 * then queues a forced playlist update.
 */
using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Signage_Player_WPF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used by BuildPlaylistEntries for image entries whose DurationSec is zero or negative; video
    /// entries keep their own value.
    /// </summary>
    private const int DefaultImageDurationSec = 5;
    private readonly AppSettingsWatcher _settingsWatcher;
    private VlcAbPlayer? _vlcAbPlayer;
    /// <summary>ページ内動画・音声用（インスタンスオプション有効）</summary>
    private LibVLC? _vlcPages;
    private StatusOverlayWindow? _statusWindow;
    /// <summary>
    /// Read elsewhere to decide whether the status overlay is shown and refreshed.
    /// </summary>
    private bool _statusVisible;
    /// <summary>
    /// Guards MainWindow_ContentRendered so the players and timers are set up only once.
    /// </summary>
    private bool _uiInitialized;
    /// <summary>
    /// Counts StartupFixTick calls. It is reset to 0 on first render, and the timer stops itself
    /// once the count reaches 8.
    /// </summary>
    private int _startupFixTicks;
    /// <summary>スケジュール無効期間はONフレーム表示を止める（ページ切替も止める）</summary>
    private bool _scheduleGateOff;

    /// <summary>
    /// Same file the settings watcher observes. ProcessLastCommand also reloads it directly to log
    /// what is on disk.
    /// </summary>
    private static string ConfigPath => Path.Combine(App.InstallRoot, "appsettings.json");
    private static string HeartbeatPath => Path.Combine(App.InstallRoot, "heartbeat.json");
    private static string AutoStartStatePath => Path.Combine(App.InstallRoot, "player_autostart_state.json");

    /// <summary>
    /// Builds the clock font from the bundled TTF when possible. The family name is read from the
    /// file's Win32 names, and the font is addressed as the file's folder URI plus a "./#family"
    /// fragment, which is how WPF resolves a font from a folder.
    /// </summary>
    private static FontFamily LoadClockDigitalFontFamily()
    {
        try
        {
            string fontPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "DSEG7Classic-BoldItalic.ttf");
            // If the file is missing, has no family name, or loading throws, execution reaches the
            // fallback family list below.
            if (File.Exists(fontPath))
            {
                var gt = new GlyphTypeface(new Uri(fontPath, UriKind.Absolute));
                string? family = gt.Win32FamilyNames.Values.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(family))
                {
                    string? dir = Path.GetDirectoryName(fontPath);
                    if (!string.IsNullOrWhiteSpace(dir))
                        return new FontFamily(new Uri(dir + Path.DirectorySeparatorChar, UriKind.Absolute), "./#" + family);
                }
            }
        }
        catch
        {
            // ignore: fallback to installed family.
        }

        // A comma-separated family list, so WPF uses the first one installed.
        return new FontFamily("Arial Black, Segoe UI");
    }

    /// <summary>
    /// Fires every 5 seconds to re-evaluate settings, interrupt, schedule and playlist.
    /// </summary>
    private readonly DispatcherTimer _playlistTimer = new();
    /// <summary>
    /// Together with the page and HTML timers, these are used one-shot: each Tick handler stops its
    /// timer before advancing, so one item or page advances once.
    /// </summary>
    private readonly DispatcherTimer _imageTimer = new();
    private readonly DispatcherTimer _pageTimer = new();
    private readonly DispatcherTimer _heartbeatTimer = new();
    /// <summary>
    /// Set to 120 ms; it is stopped whenever an interrupt takes over.
    /// </summary>
    private readonly DispatcherTimer _videoSyncTimer = new();
    /// <summary>
    /// Runs only while an interrupt is active. It is started in EnsureInterruptPlaying and stopped
    /// in EndInterruptAndResume.
    /// </summary>
    private readonly DispatcherTimer _interruptTimer = new();
    private readonly DispatcherTimer _keepFrontTimer = new();
    private readonly DispatcherTimer _startupFixTimer = new();
    /// <summary>
    /// Set by a stop command and cleared by start. While true, every UpdateFromPlaylist call shows
    /// standby instead of playing.
    /// </summary>
    private bool _commandStop;
    /// <summary>
    /// The raw last_command string, not the parsed command, so the same stored value is never run
    /// twice. A new raw string with the same command does run again.
    /// </summary>
    private string? _lastProcessedCommand;
    private readonly ScheduleLoader _schedule = new();

    private List<PlaylistEntry> _playlist = [];
    /// <summary>
    /// -1 is set before ShowNextMedia whenever playback should start over from the playlist's
    /// beginning.
    /// </summary>
    private int _playlistIndex = -1;

    private List<PageModel> _pages = new();
    /// <summary>
    /// Same restart convention as _playlistIndex, used with ShowNextPage.
    /// </summary>
    private int _pageIndex = -1;
    private readonly List<UIElement> _pageElements = new();
    /// <summary>ページ上の HTML を再生する端末用 WebView2（フレーム毎に遅延生成）</summary>
    private readonly List<HtmlFrameHost> _pageHtmlHosts = new();
    private readonly DispatcherTimer _htmlMaxTimer = new();
    /// <summary>ページ常時動画・フレーム音声用 MediaPlayer（グローバル VLC 束ねとは別）</summary>
    private readonly List<MediaPlayer> _pagePlayers = new();
    private readonly List<Media> _pageMedias = new();
    private readonly List<DispatcherTimer> _pageWidgetTimers = new();
    private readonly List<DispatcherTimer> _pageImageTimers = new();
    private readonly List<DispatcherTimer> _pageFramePlaylistTimers = new();
    private readonly List<MediaPlayer> _pageFramePlaylistPlayers = new();
    private readonly List<Media> _pageFramePlaylistMedias = new();
    private HtmlFrameConfig? _activeHtmlCfg;
    private CancellationTokenSource? _pageWidgetCts;
    private int _pageGeneration;
    private readonly WeatherForecastClient _weatherClient = new();
    private DateTime _lastPlayerStateWriteUtc = DateTime.MinValue;

    private bool _isPlaying;
    private string? _currentPath;
    private bool _currentIsVideo;
    /// <summary>
    /// True from EnsureInterruptPlaying until EndInterruptAndResume. UpdateFromPlaylist uses it to
    /// end an interrupt that is no longer active.
    /// </summary>
    private bool _inInterrupt;
    /// <summary>
    /// Identifies the interrupt now playing, so repeated checks with the same settings do not
    /// restart it.
    /// </summary>
    private string? _interruptKey;
    /// <summary>
    /// Key of an interrupt whose image failed to load. TryGetActiveInterrupt treats that exact key
    /// as inactive, so the 5 second and 1 second checks do not retry it in a loop; a changed path
    /// or time range gives a new key.
    /// </summary>
    private string? _failedInterruptKey;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// Makes MonitorFromWindow return the nearest monitor even when the window lies on none.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
    private string? _lastWrittenPlayerMode;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hwndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, out MONITORINFO lpmi);

    /// <summary>
    /// Only wires timers and events here. The video players, settings watcher start and first
    /// playback wait for the first render.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _settingsWatcher = new AppSettingsWatcher(ConfigPath, Dispatcher);
        _settingsWatcher.SettingsChanged += OnSettingsChanged;
        // A 5 second tick also gives a playlist or page change a later chance to take effect if an
        // earlier attempt was skipped.
        _playlistTimer.Interval = TimeSpan.FromSeconds(5);
        _playlistTimer.Tick += (_, _) => UpdateFromPlaylist();
        _imageTimer.Tick += (_, _) =>
        {
            _imageTimer.Stop();
            ShowNextMedia();
        };
        _pageTimer.Tick += (_, _) =>
        {
            _pageTimer.Stop();
            ShowNextPage();
        };
        // Caps an HTML page's display time. It also stops _pageTimer so the page advances only
        // once.
        _htmlMaxTimer.Tick += (_, _) =>
        {
            _htmlMaxTimer.Stop();
            _pageTimer.Stop();
            ShowNextPage();
        };
        _heartbeatTimer.Interval = TimeSpan.FromSeconds(30);
        _heartbeatTimer.Tick += (_, _) => SendHeartbeat();
        _videoSyncTimer.Interval = TimeSpan.FromMilliseconds(120);
        _videoSyncTimer.Tick += (_, _) => VideoSyncTick();
        _interruptTimer.Interval = TimeSpan.FromSeconds(1);
        _interruptTimer.Tick += (_, _) => InterruptTick();
        _keepFrontTimer.Interval = TimeSpan.FromSeconds(2);
        _keepFrontTimer.Tick += (_, _) => EnforceFrontmost();

        PreviewKeyDown += MainWindow_PreviewKeyDown;
        ContentRendered += MainWindow_ContentRendered;
        // Losing activation re-runs the front-most check at once instead of waiting for the 2
        // second timer.
        Deactivated += (_, _) => EnforceFrontmost();
        _startupFixTimer.Interval = TimeSpan.FromMilliseconds(120);
        _startupFixTimer.Tick += (_, _) => StartupFixTick();
    }

    /// <summary>
    /// Order matters here. The watcher starts before its Current settings are applied. A persisted
    /// stop command is processed before the first UpdateFromPlaylist, so the window opens in
    /// standby instead of briefly playing.
    /// </summary>
    private void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        if (_uiInitialized) return;
        _uiInitialized = true;

        _vlcAbPlayer = new VlcAbPlayer(Dispatcher, VideoViewA, VideoViewB);
        _vlcPages = new LibVLC("--no-video-title-show", "--quiet");
        _settingsWatcher.Start();
        ApplyWindowBounds(_settingsWatcher.Current);
        ApplyPageSize(_settingsWatcher.Current);

        ProcessLastCommand(_settingsWatcher.Current?.LastCommand);

        _playlistTimer.Start();
        _heartbeatTimer.Start();

        UpdateFromPlaylist();
        _keepFrontTimer.Start();

        // Hides the mouse cursor for the whole application while the signage runs.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.None;
        EnforceFrontmost();

        // Restarting the timer from zero gives 8 fix passes about 120 ms apart after the first
        // render.
        _startupFixTicks = 0;
        _startupFixTimer.Stop();
        _startupFixTimer.Start();
    }

    /// <summary>
    /// Repeats bounds, video-view and focus fixes during the first second after render. Only the
    /// first 3 ticks are logged, before and after each pass, to limit log volume.
    /// </summary>
    private void StartupFixTick()
    {
        _startupFixTicks++;

        try
        {
            if (_startupFixTicks <= 3)
                LogWindowAndChildHwnds($"startup_tick_{_startupFixTicks}_before");

            // A failure in one pass is swallowed, and the next tick tries again until the tick
            // count reaches 8.
            ForceWindowToConfiguredBounds();
            ForceRecreateVideoViewsIfNeeded();

            Activate();
            Focus();
            UpdateLayout();

            if (_startupFixTicks <= 3)
                LogWindowAndChildHwnds($"startup_tick_{_startupFixTicks}_after");
        }
        catch
        {
            // 初期化では例外を詰まらせない
        }

        if (_startupFixTicks >= 8)
            _startupFixTimer.Stop();
    }

    /// <summary>
    /// Unlike ApplyWindowBounds, this also moves the native window handle directly. It does nothing
    /// until the window has a handle.
    /// </summary>
    private void ForceWindowToConfiguredBounds()
    {
        var s = _settingsWatcher.Current;
        if (s == null) return;

        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;

        int x = s.ScreenX;
        int y = s.ScreenY;
        int w = s.ScreenWidth;
        int height = s.ScreenHeight;

        Left = x;
        Top = y;
        Width = w;
        Height = height;

        // Passing true asks Windows to repaint after the move.
        MoveWindow(hwnd, x, y, w, height, true);
    }

    /// <summary>
    /// Writes one diagnostic line with the WPF position, the native rectangle and the monitor and
    /// work areas, then one line per child window.
    /// </summary>
    private void LogWindowAndChildHwnds(string tag)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;

        if (hwnd == IntPtr.Zero)
        {
            PlayerLog.Info("HWND", tag + " hwnd=0");
            return;
        }

        var sb = new StringBuilder();
        sb.Append($"{tag} win.LeftTop=({Left},{Top}) win.Size=({Width}x{Height}) ");

        if (GetWindowRect(hwnd, out RECT wr))
        sb.Append($"GetWindowRect=({wr.Left},{wr.Top})-({wr.Right},{wr.Bottom}) ");

        IntPtr hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (hMon != IntPtr.Zero)
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(hMon, out mi))
            {
                sb.Append($"Monitor=({mi.rcMonitor.Left},{mi.rcMonitor.Top})-({mi.rcMonitor.Right},{mi.rcMonitor.Bottom}) ");
                sb.Append($"Work=({mi.rcWork.Left},{mi.rcWork.Top})-({mi.rcWork.Right},{mi.rcWork.Bottom}) ");
            }
        }

        PlayerLog.Info("HWND", sb.ToString());

        var children = new List<(IntPtr hwnd, string cls, RECT rect)>();

        // The callback returns true so enumeration continues. All child windows are collected
        // first, and the logging loop afterwards applies the limit.
        EnumChildWindows(hwnd, (h, _) =>
        {
            var sbName = new StringBuilder(256);
            GetClassName(h, sbName, sbName.Capacity);

            GetWindowRect(h, out RECT rr);

            children.Add((h, sbName.ToString(), rr));
            return true;
        }, IntPtr.Zero);

        int count = 0;
        foreach (var c in children)
        {
            // At most 25 children are logged. With 30 children, the loop logs indices 0 to 24 and
            // then breaks.
            if (count++ >= 25) break;

            PlayerLog.Info("HWND_CHILD",
                $"{tag} child=0x{c.hwnd.ToInt64():X} class={c.cls} rect=({c.rect.Left},{c.rect.Top})-({c.rect.Right},{c.rect.Bottom})");
        }
    }

    /// <summary>
    /// Both views are collapsed now and restored in a Render-priority callback, so the layout
    /// passes once without them. Their saved opacity is put back unchanged.
    /// </summary>
    private void ForceRecreateVideoViewsIfNeeded()
    {
        // LibVLCSharpのD3D11ウィンドウ/子ウィンドウが壊れてる場合の保険。
        // 見えない初期状態を避けるため、Collapsedは一度Visibleへ戻す。
        double aOpacity = VideoViewA.Opacity;
        double bOpacity = VideoViewB.Opacity;
        Visibility aVis = VideoViewA.Visibility;
        Visibility bVis = VideoViewB.Visibility;

        VideoViewA.Visibility = Visibility.Collapsed;
        VideoViewB.Visibility = Visibility.Collapsed;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            VideoViewA.Visibility = aVis == Visibility.Collapsed ? Visibility.Visible : aVis;
            VideoViewB.Visibility = bVis == Visibility.Collapsed ? Visibility.Visible : bVis;
            VideoViewA.Opacity = aOpacity;
            VideoViewB.Opacity = bOpacity;
        }), DispatcherPriority.Render);
    }
    /// <summary>
    /// Runs for every settings change the watcher reports. Bounds and sizes are applied before the
    /// command, so a start command plays at the new size.
    /// </summary>
    private void OnSettingsChanged(AppSettingsModel settings)
    {
        ApplyWindowBounds(settings);
        ApplyPageSize(settings);

        ProcessLastCommand(settings?.LastCommand);
        UpdateStatusOverlayIfVisible();
    }

    private void ApplyWindowBounds(AppSettingsModel? s)
    {
        if (s == null) return;
        Left = s.ScreenX;
        Top = s.ScreenY;
        Width = s.ScreenWidth;
        Height = s.ScreenHeight;
        UpdateStatusOverlayIfVisible();
    }

    /// <summary>
    /// The page canvas, image frame and both video views all get the configured screen size in
    /// pixels from settings.
    /// </summary>
    private void ApplyPageSize(AppSettingsModel? s)
    {
        if (s == null) return;
        PageCanvas.Width = s.ScreenWidth;
        PageCanvas.Height = s.ScreenHeight;
        ImageFrame.Width = s.ScreenWidth;
        ImageFrame.Height = s.ScreenHeight;
        _vlcAbPlayer?.SetViewSize(s.ScreenWidth, s.ScreenHeight);
    }

    /// <summary>
    /// Ignores blank input, an unchanged raw string, and text that ParseCommand turns into null or
    /// empty. In those cases nothing is recorded, so the same raw value is parsed again on the next
    /// change.
    /// </summary>
    private void ProcessLastCommand(string? lastCommand)
    {
        if (string.IsNullOrWhiteSpace(lastCommand)) return;
        if (string.Equals(_lastProcessedCommand, lastCommand, StringComparison.Ordinal))
            return;

        string? command = AppSettingsWatcher.ParseCommand(lastCommand);

        if (string.IsNullOrEmpty(command))
            return;

        // Recorded before acting, so a command that throws is not retried for the same raw value.
        _lastProcessedCommand = lastCommand;
        PlayerLog.Info("LAST_COMMAND", "実行: " + command);

        if (command.Equals("stop", StringComparison.OrdinalIgnoreCase))
        {
            // ShowStandby stops players and page content. The flag keeps later playlist ticks in
            // standby.
            _commandStop = true;
            PlayerLog.Info("NEXT", "reason=stop");
            ShowStandby();
            PlayerLog.Info("LAST_COMMAND", "実行: stop → 正常終了");
        }
        else if (command.Equals("start", StringComparison.OrdinalIgnoreCase))
        {
            _commandStop = false;
            _interruptKey = null; // stop で消した割り込みを出し直す
            // The rereads below only log what memory and disk hold. They do not change what is
            // played.
            WritePlayerState(false);

            // ★START受信時の生存確認
            int count = _settingsWatcher.Current?.Playlist?.Count ?? 0;
            PlayerLog.Info("START", $"received playlist_count={count}");

            // ★再読込して「本当に保存できているか」確認
            try
            {
                var diskNow = AppSettingsModel.Load(ConfigPath);
                string? cmdDisk = diskNow != null ? AppSettingsWatcher.ParseCommand(diskNow.LastCommand) : null;
                int diskCount = diskNow?.Playlist?.Count ?? 0;
                PlayerLog.Info("START", $"last_command再読込={cmdDisk ?? "null"} playlist_count={diskCount}");
            }
            catch (Exception ex)
            {
                PlayerLog.Warn("START", "appsettings再読込失敗: " + ex.Message);
            }

            try
            {
                // A forced restart starts the playlist or pages from the first entry even if the
                // content is unchanged.
                UpdateFromPlaylist(forceRestart: true);
                PlayerLog.Info("LAST_COMMAND", "実行: start → 正常終了");
            }
            catch (Exception ex)
            {
                PlayerLog.Error("START", "UpdateFromPlaylist exception: " + ex);
            }
        }
        else if (command.Equals("reboot", StringComparison.OrdinalIgnoreCase))
        {
            PlayerLog.Info("LAST_COMMAND", "実行: reboot → シャットダウン");
            // This command ends the application process.
            Application.Current.Shutdown();
        }
        else
        {
            PlayerLog.Warn("LAST_COMMAND", "unknown command: " + command);
        }
    }


    /// <summary>
    /// Called from the 5 second timer, start commands and interrupt end. Each early return fixes
    /// the precedence: stop, then active interrupt, then ending a finished interrupt, then the
    /// schedule gate, then pages, then the playlist.
    /// </summary>
    private void UpdateFromPlaylist(bool forceRestart = false)
    {
        if (_commandStop)
        {
            PlayerLog.Info("NEXT", "reason=stop");
            ShowStandby();
            return;
        }

        var settings = _settingsWatcher.Current;

        // ★緊急放送（割り込み）優先
        if (TryGetActiveInterrupt(settings, out var intr))
        {
            EnsureInterruptPlaying(intr);
            return;
        }

        if (_inInterrupt)
        {
            // EndInterruptAndResume queues another UpdateFromPlaylist, which does the normal
            // playback once _inInterrupt is false.
            EndInterruptAndResume(forceRestart: true);
            return;
        }

        // ★スケジュールで無効化されている期間は再生を停止（今は画面を消すだけ）
        if (!ApplyScheduleGate())
            return;

        // When any pages exist, they take over completely and the plain playlist is ignored.
        if (settings?.Pages != null && settings.Pages.Count > 0)
        {
            UpdateFromPages(settings.Pages, forceRestart);
        }
        else
        {
            if (settings?.Playlist == null || settings.Playlist.Count == 0)
            {
                ShowStandby();
                return;
            }
            var newPlaylist = BuildPlaylistEntries(settings.Playlist);
            if (newPlaylist.Count == 0)
            {
                PlayerLog.Warn("PLAYBACK", "playlistはありますが、有効なメディアがありません");
                ShowStandby();
                return;
            }
            // Entries match only if count, path, duration and video flag agree at every index.
            // Otherwise the new list replaces the old one and plays from its first entry.
            bool sameAsCurrent = _playlist.Count == newPlaylist.Count;
            if (sameAsCurrent && _playlist.Count > 0)
            {
                for (int i = 0; i < _playlist.Count; i++)
                {
                    if (_playlist[i].Path != newPlaylist[i].Path ||
                        _playlist[i].DurationSec != newPlaylist[i].DurationSec ||
                        _playlist[i].IsVideo != newPlaylist[i].IsVideo)
                    {
                        sameAsCurrent = false;
                        break;
                    }
                }
            }

            if (!sameAsCurrent)
            {
                PlayerLog.Info("PLAYLIST", $"changed old={_playlist.Count} new={newPlaylist.Count}");
                _playlist = newPlaylist;
                _playlistIndex = -1;
                ShowNextMedia();
            }
            else
            {
                if (forceRestart)
                {
                    PlayerLog.Info("PLAYLIST", "forceRestart=true → restart playback");
                    _playlistIndex = -1;
                    ShowNextMedia();
                    return;
                }

                // An unchanged list is not restarted while it plays, so the 5 second tick leaves
                // running media alone.
                if (!_isPlaying)
                {
                    PlayerLog.Info("PLAYLIST", "not playing → start playback");
                    ShowNextMedia();
                    return;
                }
            }
        }
    }

    private static bool TryParseLocalDateTime(string? raw, out DateTime value)
    {
        value = default;
        if (DateTime.TryParse(raw, out value)) // JSTはサーバー/端末側で合わせる想定
            return true;
        return false;
    }

    /// <summary>
    /// The interrupt is active if it is enabled, its trimmed path exists, and now lies in [start,
    /// end). A missing or unparsable bound is open. With start 10:00 and end 10:30, it is active
    /// from 10:00 up to, but not at, 10:30.
    /// </summary>
    private bool TryGetActiveInterrupt(AppSettingsModel? settings, out InterruptPlayInfo info)
    {
        info = new InterruptPlayInfo();

        var intr = settings?.Interrupt;
        if (intr == null) return false;
        if (!intr.Enabled) return false;

        string path = (intr.MediaPath ?? "").Trim();
        if (string.IsNullOrWhiteSpace(path)) return false;

        if (!File.Exists(path))
        {
            PlayerLog.Warn("INTERRUPT", "media not found: " + path);
            return false; // 無い時は通常放送へ戻す
        }

        DateTime? start = null;
        DateTime? end = null;

        if (!string.IsNullOrWhiteSpace(intr.StartAtJst) &&
            TryParseLocalDateTime(intr.StartAtJst, out var s))
            start = s;

        if (!string.IsNullOrWhiteSpace(intr.EndAtJst) &&
            TryParseLocalDateTime(intr.EndAtJst, out var e))
            end = e;

        var now = DateTime.Now;
        if (start.HasValue && now < start.Value) return false;
        if (end.HasValue && now >= end.Value) return false;

        // Any media type other than "image" (trimmed, case-insensitive) is played as video.
        string mediaType = (intr.MediaType ?? "").Trim().ToLowerInvariant();
        if (mediaType != "image") mediaType = "video";

        info.Path = path;
        info.IsVideo = (mediaType == "video");
        info.StartAt = start;
        info.EndAt = end;
        info.MediaType = mediaType;
        // The key joins the type, path and both raw time strings, so editing any of them counts as
        // a new interrupt.
        info.Key = $"{mediaType}|{path}|{intr.StartAtJst}|{intr.EndAtJst}";
        // info is filled in even when this returns false because the key matches a failed one.
        return info.Key != _failedInterruptKey; // 読めなかった画像の割り込みは通常放送へ戻す
    }

    /// <summary>
    /// Exceptions are logged and swallowed so the 1 second timer keeps running.
    /// </summary>
    private void InterruptTick()
    {
        try
        {
            var settings = _settingsWatcher.Current;
            if (TryGetActiveInterrupt(settings, out var intr))
            {
                EnsureInterruptPlaying(intr);
            }
            else
            {
                if (_inInterrupt)
                    EndInterruptAndResume(forceRestart: true);
            }
        }
        catch (Exception ex)
        {
            PlayerLog.Warn("INTERRUPT", ex.Message);
        }
    }

    /// <summary>
    /// Returns at once for the interrupt already playing. Otherwise it stops the normal timers,
    /// page content and both players before showing the new interrupt.
    /// </summary>
    private void EnsureInterruptPlaying(InterruptPlayInfo intr)
    {
        if (_inInterrupt && string.Equals(_interruptKey, intr.Key, StringComparison.Ordinal))
            return;

        _interruptKey = intr.Key;
        _inInterrupt = true;

        // interrupt中は他を止めて「割り込みだけ」を動かす
        _interruptTimer.Stop();
        // Stop and Start restart the 1 second interval from now.
        _interruptTimer.Start();
        _imageTimer.Stop();
        _pageTimer.Stop();
        _videoSyncTimer.Stop();
        StopAndClearPage();
        _vlcAbPlayer?.StopBoth();


        // 画像なら ImageFrame に出す
        if (intr.IsVideo)
        {
            ImageFrame.Visibility = Visibility.Collapsed;
            ImageFrame.Source = null;
            VideoViewA.Visibility = Visibility.Visible;
            VideoViewB.Visibility = Visibility.Visible;

            _isPlaying = true;
            _currentPath = intr.Path;
            _currentIsVideo = true;
            UpdateStatusOverlayIfVisible();

            PlayInterruptVideo(intr.Path);
            PlayerLog.Info("INTERRUPT", "start video path=" + intr.Path);
        }
        else
        {
            VideoViewA.Visibility = Visibility.Collapsed;
            VideoViewB.Visibility = Visibility.Collapsed;

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so load errors surface in this try
                // block. Freeze makes the bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(intr.Path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                ImageFrame.Source = bmp;
                ImageFrame.Stretch = Stretch.UniformToFill;
                ImageFrame.Visibility = Visibility.Visible;

                _isPlaying = true;
                _currentPath = intr.Path;
                _currentIsVideo = false;
                UpdateStatusOverlayIfVisible();

                PlayerLog.Info("INTERRUPT", "start image path=" + intr.Path);
            }
            catch (Exception ex)
            {
                PlayerLog.Warn("INTERRUPT", "image load failed: " + ex.Message);
                // Marks this key failed before resuming, so the queued UpdateFromPlaylist does not
                // pick the same interrupt again.
                _failedInterruptKey = intr.Key;
                EndInterruptAndResume(forceRestart: true);
            }
        }
    }

    /// <summary>
    /// Playback end and failure callbacks are marshalled back to the dispatcher before they touch
    /// window state.
    /// </summary>
    private void PlayInterruptVideo(string path)
    {
        try
        {
            if (_vlcAbPlayer == null)
            {
                PlayerLog.Warn("INTERRUPT", "vlcAbPlayer is null");
                return;
            }

            // ループ再生（割り込み中は終わったら自然に次ループ）
            _vlcAbPlayer.PlayThis(
                0,
                path,
                false,
                onEnded: _ =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // 割込中にループで終わり判定が来たら、まだ有効なら再生継続
                        if (TryGetActiveInterrupt(_settingsWatcher.Current, out var stillIntr) && _inInterrupt)
                        {
                            // While the interrupt is still active, an ended video is started
                            // again, which keeps it looping.
                            PlayInterruptVideo(stillIntr.Path);
                            return;
                        }

                        EndInterruptAndResume(forceRestart: true);
                    }));
                },
                onFailed: () =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        EndInterruptAndResume(forceRestart: true);
                    }));
                });
        }
        catch (Exception ex)
        {
            PlayerLog.Warn("INTERRUPT", "video play failed: " + ex.Message);
            EndInterruptAndResume(forceRestart: true);
        }
    }

    /// <summary>
    /// Does nothing when no interrupt is active. This stops repeated calls from the end, failure
    /// and tick paths from resuming twice.
    /// </summary>
    private void EndInterruptAndResume(bool forceRestart)
    {
        if (!_inInterrupt) return;

        _inInterrupt = false;
        _interruptKey = null;
        _interruptTimer.Stop();

        PlayerLog.Info("INTERRUPT", "end -> resume normal");

        // いったん消して、通常へ戻す
        ShowStandby();

        // 少し待ってから再開（外部ファイル差し替え直後でも安定しやすい）
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateFromPlaylist(forceRestart: forceRestart);
        }));
    }
    /// <summary>
    /// Relative playlist file names are resolved under this folder.
    /// </summary>
    private static string MediaBase => Path.Combine(App.InstallRoot, "media");

    /// <summary>
    /// Only the page ID, duration, sync mode and frame count are compared per index. Other edits
    /// with these unchanged keep the current pages unless a restart is forced.
    /// </summary>
    private void UpdateFromPages(List<PageModel> pages, bool forceRestart)
    {
        bool same = _pages.Count == pages.Count;
        if (same && _pages.Count > 0)
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                if (_pages[i].PageId != pages[i].PageId ||
                    _pages[i].PageDurationSec != pages[i].PageDurationSec ||
                    _pages[i].SyncMode != pages[i].SyncMode ||
                    _pages[i].Frames.Count != pages[i].Frames.Count)
                {
                    same = false;
                    break;
                }
            }
        }

        if (!same)
        {
            PlayerLog.Info("PAGES", $"changed old={_pages.Count} new={pages.Count}");
            _pages = pages;
            _pageIndex = -1;
            ShowNextPage();
        }
        else
        {
            if (forceRestart)
            {
                PlayerLog.Info("PAGES", "forceRestart=true → restart page playback");
                _pageIndex = -1;
                ShowNextPage();
                return;
            }

            if (!_isPlaying)
            {
                PlayerLog.Info("PAGES", "not playing → start page playback");
                ShowNextPage();
            }
        }
    }

    /// <summary>
    /// Skips entries with a blank file or a resolved path that does not exist, so the result can be
    /// shorter than the input. For example, File "a.jpg", Type "image", DurationSec 0 becomes
    /// media/a.jpg as an image lasting 5 seconds.
    /// </summary>
    private static List<PlaylistEntry> BuildPlaylistEntries(List<PlaylistItemModel> playlist)
    {
        var list = new List<PlaylistEntry>();
        foreach (var item in playlist)
        {
            if (string.IsNullOrWhiteSpace(item.File)) continue;
            var path = Path.IsPathRooted(item.File) ? item.File : Path.Combine(MediaBase, item.File);
            if (!File.Exists(path))
            {
                PlayerLog.Warn("PLAYBACK", "playlistのファイルが存在しません: " + path);
                continue;
            }
            // Only Type "video" (any case) counts as video; every other type is an image.
            bool isVideo = string.Equals(item.Type, "video", StringComparison.OrdinalIgnoreCase);
            int duration = item.DurationSec;
            if (!isVideo && duration <= 0) duration = DefaultImageDurationSec;
            list.Add(new PlaylistEntry { Path = path, IsVideo = isVideo, DurationSec = duration });
        }
        return list;
    }

    /// <summary>
    /// Stops both players, clears page content and hides every surface over a black canvas. The
    /// playing state is cleared so the next playlist tick may start again.
    /// </summary>
    private void ShowStandby()
    {
        _vlcAbPlayer?.StopBoth();
        StopAndClearPage();
        VideoViewA.Visibility = Visibility.Collapsed;
        VideoViewB.Visibility = Visibility.Collapsed;
        ImageFrame.Visibility = Visibility.Collapsed;
        ImageFrame.Source = null;
        PageCanvas.Background = Brushes.Black;
        _imageTimer.Stop();
        _pageTimer.Stop();
        _isPlaying = false;
        _currentPath = null;
        _currentIsVideo = false;
        UpdateStatusOverlayIfVisible();
        WritePlayerState(force: false);
    }

    private static string PlayerStatePath => Path.Combine(App.InstallRoot, "player_state.json");

    /// <summary>
    /// Stop takes precedence: stopped during a schedule-off period gives "stopped", not "standby".
    /// </summary>
    private string CurrentPlayerMode()
    {
        if (_commandStop) return "stopped";
        if (_scheduleGateOff) return "standby";
        return "playing";
    }
}
