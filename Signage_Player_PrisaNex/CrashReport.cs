/*
 * Records an unhandled exception as one indented JSON file in the crash folder under InstallRoot,
 * then adds a summary line to the player log. Gate serializes calls from several threads, so
 * directory creation and file writes do not interleave.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Signage_Player_WPF;

/// <summary>
/// 未処理例外を exe のあるフォルダの crash/ へ専用ファイルで残す。
/// </summary>
public static class CrashReport
{
    private static readonly object Gate = new();

    public static void Write(string source, Exception? ex, bool terminating)
    {
        try
        {
            lock (Gate)
            {
                var dir = Path.Combine(App.InstallRoot, "crash");
                Directory.CreateDirectory(dir);
                var now = DateTime.UtcNow;
                // The name carries the UTC time to the millisecond and the lowercased source, so
                // source "Dispatcher" gives a name ending in _dispatcher.json. Reports from
                // different handlers at the same instant therefore get distinct files.
                var path = Path.Combine(dir,
                    $"crash_{now:yyyyMMdd_HHmmss_fff}_{source.ToLowerInvariant()}.json");
                // memory_mb uses integer division, so a working set of 157,286,400 bytes gives
                // 150. When ex is null, the three error fields serialize as null.
                var report = new
                {
                    time_utc = now.ToString("o"), source, terminating,
                    version = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "").FileVersion,
                    os = Environment.OSVersion.VersionString,
                    uptime_sec = (int)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds,
                    memory_mb = Environment.WorkingSet / 1024 / 1024,
                    error_type = ex?.GetType().FullName,
                    message = ex?.Message,
                    stack = ex?.ToString()
                };
                System.IO.File.WriteAllText(path,
                    JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            }
            // Logged outside the lock, after the file is written; a failure while logging also
            // ends in the outer catch.
            PlayerLog.Error("CRASH", $"source={source} terminating={terminating} {ex?.GetType().Name}: {ex?.Message}");
        }
        catch { /* クラッシュ処理中の二次失敗は握りつぶす（再度投げて落とさない） */ }
    }
}
