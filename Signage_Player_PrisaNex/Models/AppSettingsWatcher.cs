/*
 * Keeps an in-memory copy of appsettings.json current and raises SettingsChanged when content that
 * affects playback changes. Three sources trigger Reload: the first call inside Start,
 * FileSystemWatcher events funnelled through a 500 ms dispatcher debounce timer, and a 5-second
 * poll that compares write time and size. Every reload passes through SettingsContentEquals, so
 * repeated triggers for the same content raise no event. Handlers subscribed after Start miss the
 * event for the first load.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace Signage_Player_WPF;

/// <summary>appsettings.json の変更を監視する FileSystemWatcher。</summary>
public class AppSettingsWatcher
{
    private readonly string _path;
    private readonly object _lock = new();
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private System.IO.FileSystemWatcher? _watcher;
    /// <summary>
    /// Holds the last settings that Load returned successfully. It is guarded by _lock so it can be
    /// read from threads other than the dispatcher.
    /// </summary>
    private AppSettingsModel? _current;

    // 再読込を 500ms デバウンスして CPU スパイクを防止
    // 定期ポーリング（Watcher 欠損対策）
    private System.Windows.Threading.DispatcherTimer? _debounceTimer;
    private const int DebounceMs = 500;
    private System.Windows.Threading.DispatcherTimer? _pollTimer;
    /// <summary>
    /// Write time and length recorded at startup and at each poll-triggered reload; (0, 0) stands
    /// for a missing file.
    /// </summary>
    private (long Ticks, long Len) _lastStamp;
    /// <summary>
    /// A read error returns the previous stamp, so the poll sees no change instead of treating the
    /// file as gone.
    /// </summary>
    private (long Ticks, long Len) Stamp()
    {
        try
        {
            var fi = new System.IO.FileInfo(_path);
            if (!fi.Exists) return (0, 0);
            return (fi.LastWriteTimeUtc.Ticks, fi.Length);
        }
        catch { return _lastStamp; }
    }

    /// <summary>
    /// Watcher events arrive on thread-pool threads, so the timer is touched only on the
    /// dispatcher. Stop then Start restarts the interval: events at 0, 200 and 400 ms give one
    /// reload at about 900 ms.
    /// </summary>
    private void ScheduleReload()
    {
        // Changed+Created+Renamed の連射を 500ms にまとめる
        _dispatcher.BeginInvoke(() =>
        {
            _debounceTimer?.Stop();
            _debounceTimer?.Start();
        });
    }

    public AppSettingsModel? Current
    {
        get { lock (_lock) return _current; }
        private set { lock (_lock) _current = value; }
    }

    public event Action<AppSettingsModel>? SettingsChanged;

    public AppSettingsWatcher(string configPath, Dispatcher dispatcher)
    {
        _path = configPath;
        _dispatcher = dispatcher;
    }

    public void Start()
    {
        // Loads once, synchronously, before watching begins, and raises SettingsChanged if this
        // first read succeeds.
        Reload();

        var directory = System.IO.Path.GetDirectoryName(_path);
        var filename = System.IO.Path.GetFileName(_path);
        // A path with no directory part gets no watcher and no poll timer, only the load above.
        if (string.IsNullOrEmpty(directory)) return;

        _watcher = new System.IO.FileSystemWatcher(directory, filename)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                         | NotifyFilters.LastWrite | NotifyFilters.CreationTime
        };

        _debounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(DebounceMs)
        };
        // The timer is stopped on each tick so it fires once per burst, not every 500 ms.
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer?.Stop();
            Reload();
        };

        // Created / Renamed も拾って再読込を確実化
        FileSystemEventHandler h = (_, _) => ScheduleReload();
        _watcher.Changed += h;
        _watcher.Created += h;
        // Renamed is filtered on the new name, so only a rename onto the watched file triggers a
        // reload.
        _watcher.Renamed += (_, e) =>
        {
            if (string.Equals(e.Name, filename, StringComparison.OrdinalIgnoreCase))
                ScheduleReload();
        };
        _watcher.Error += (_, _) => ScheduleReload(); // バッファ欠損時も必ず再読込
        // Taken before polling starts, so the first poll compares against the file state at
        // startup.
        _lastStamp = Stamp();
        _pollTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _pollTimer.Tick += (_, _) =>
        {
            // Watcher 欠損対策: 時刻・サイズ両方で判定（変更なしは無読込）
            var st = Stamp();
            // A difference in either value triggers a reload. A debounce reload does not update
            // _lastStamp, so the next poll may reload the same content again;
            // SettingsContentEquals then suppresses the event.
            if (st.Ticks != _lastStamp.Ticks || st.Len != _lastStamp.Len)
            {
                _lastStamp = st;
                Reload();
            }
        };
        _pollTimer.Start();
        // Enabled last, after both timers exist, so an early event finds _debounceTimer already
        // set.
        _watcher.EnableRaisingEvents = true;
    }

    public void Reload()
    {
        var result = AppSettingsModel.Load(_path);
        // On failure, Current keeps the previous good settings and no event is raised.
        if (result is null)
        {
            PlayerLog.Warn("APPSETTINGS", "読込失敗またはJSON破損");
            return;
        }
        var previous = Current;
        // The first successful load always raises the event, because previous is null.
        if (previous != null && SettingsContentEquals(previous, result))
        {
            // Watcher / Poll の連射で内容未変更なら SettingsChanged を出さない。
            // 毎回の再描画・再読込を防ぐ。
            return;
        }
        Current = result;
        PlayerLog.Info("APPSETTINGS", "読込成功");
        // 設定変更を通知（初回読込も含む）
        SettingsChanged?.Invoke(result);
    }

    /// <summary>実運用に効く項目だけ比較（全文比較は不要）。</summary>
    private static bool SettingsContentEquals(AppSettingsModel a, AppSettingsModel b)
    {
        // Only screen placement, last_command, the interrupt, pages and playlist are compared. A
        // file that differs only in last_heartbeat, status, credentials, device_id or ApiBaseUrl
        // counts as equal and raises no event.
        if (a.ScreenWidth != b.ScreenWidth || a.ScreenHeight != b.ScreenHeight
            || a.ScreenX != b.ScreenX || a.ScreenY != b.ScreenY
            || a.LastCommand != b.LastCommand)
            return false;
        if ((a.Interrupt == null) != (b.Interrupt == null)) return false;
        if (a.Interrupt != null && b.Interrupt != null)
        {
            var ai = a.Interrupt; var bi = b.Interrupt;
            if (ai.Enabled != bi.Enabled || ai.StartAtJst != bi.StartAtJst
                || ai.EndAtJst != bi.EndAtJst || ai.MediaPath != bi.MediaPath
                || ai.MediaType != bi.MediaType)
                return false;
        }
        // When either side has pages, the result depends on pages alone and the playlist is never
        // compared. For example, 2 pages against an empty list fails on the count check.
        if ((a.Pages?.Count ?? 0) > 0 || (b.Pages?.Count ?? 0) > 0)
        {
            if (a.Pages == null || b.Pages == null) return false;
            if (a.Pages.Count != b.Pages.Count) return false;
            for (int i = 0; i < a.Pages.Count; i++)
            {
                var pa = a.Pages[i]; var pb = b.Pages[i];
                if (pa.PageId != pb.PageId || pa.PageDurationSec != pb.PageDurationSec || pa.SyncMode != pb.SyncMode) return false;
                if ((pa.Frames != null) != (pb.Frames != null)) return false;
                if (pa.Frames != null && pb.Frames != null)
                {
                    if (pa.Frames.Count != pb.Frames.Count) return false;
                    for (int k = 0; k < pa.Frames.Count; k++)
                    {
                        var fa = pa.Frames[k]; var fb = pb.Frames[k];
                        // Null and empty text content compare as equal.
                        if (fa.FrameId != fb.FrameId || fa.X != fb.X || fa.Y != fb.Y || fa.W != fb.W || fa.H != fb.H
                            || fa.Type != fb.Type || fa.File != fb.File || (fa.TextContent ?? "") != (fb.TextContent ?? "")
                            || fa.LoopMode != fb.LoopMode || fa.Audio != fb.Audio || fa.Z != fb.Z || fa.Fit != fb.Fit)
                            return false;
                    }
                }
            }
            return true;
        }
        // playlist は種別・パス・秒数・順序の比較だけで十分
        if (a.Playlist == null && b.Playlist == null) return true;
        if (a.Playlist == null || b.Playlist == null) return false;
        if (a.Playlist.Count != b.Playlist.Count) return false;
        for (int i = 0; i < a.Playlist.Count; i++)
        {
            var ia = a.Playlist[i]; var ib = b.Playlist[i];
            if (ia.Type != ib.Type || ia.File != ib.File || ia.DurationSec != ib.DurationSec) return false;
        }
        return true;
    }

    /// <summary>last_command の単純値と JSON オブジェクト双方の形式を受け付ける。</summary>
    public static string? ParseCommand(string lastCommand)
    {
        // Examples: "abc" returns "abc", {"command":"abc"} returns "abc", and {"x":1} returns
        // null. Malformed JSON or a non-string command is logged and returns null.
        if (string.IsNullOrWhiteSpace(lastCommand)) return null;
        var trimmed = lastCommand.Trim();
        if (!trimmed.StartsWith("{"))
            return trimmed; // 旧形式: 単純値
        // JSON オブジェクト形式
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            if (doc.RootElement.TryGetProperty("command", out var cmd))
                return cmd.GetString();
        }
        catch (Exception ex)
        {
            PlayerLog.Error("LAST_COMMAND", ex);
        }
        return null;
    }
}
