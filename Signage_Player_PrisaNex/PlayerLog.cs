/*
 * Writes timestamped log lines from any thread without blocking: callers add formatted lines to a
 * queue and a single background thread appends them in order to player_wpf.log, a relative path
 * resolved against the working directory. Because the writer thread is a background thread, lines
 * still queued when the process exits may never be written.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Signage_Player_WPF;

public static class PlayerLog
{
    private static readonly string LogPath = "player_wpf.log";

    // 常駐型キュー
    private static readonly BlockingCollection<string> _queue =
        new BlockingCollection<string>();

    // 常駐型 Writer Thread
    private static readonly System.Threading.Thread _writerThread;

    static PlayerLog()
    {
        _writerThread = new System.Threading.Thread(WriterLoop)
        {
            IsBackground = true
        };
        _writerThread.Start();
    }

    private static void WriterLoop()
    {
        // Blocks until a line arrives and ends only if the queue is completed for adding.
        foreach (var line in _queue.GetConsumingEnumerable())
        {
            try
            {
                // A failed write drops that line silently; logging it would feed the same failing
                // path.
                File.AppendAllText(LogPath, line);
            }
            catch
            {
                // ログ書き込みエラーは無視（再帰禁止）
            }
        }
    }

    public static void Info(string category, string message)
        => Enqueue("INFO", category, message);

    public static void Warn(string category, string message)
        => Enqueue("WARN", category, message);

    public static void Error(string category, string message)
        => Enqueue("ERROR", category, message);

    public static void Error(string category, Exception ex)
        => Enqueue("ERROR", category, ex.GetType().Name + ": " + ex.Message);

    private static void Enqueue(string level, string category, string message)
    {
        try
        {
            // Line format example: "[2024-01-31 09:05:07][WARN][TICKER] message" with local time
            // and a trailing newline.
            _queue.Add($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][{level}][{category}] {message}\n");
        }
        catch (InvalidOperationException)
        {
            // CompleteAdding() 実行後は無視（終了時と log 呼出側の競合回避）
        }
    }
}
