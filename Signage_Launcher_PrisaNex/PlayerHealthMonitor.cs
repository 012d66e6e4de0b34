/*
 * Watches the running player from the launcher and reports problems through DeviceLogReporter.
 * Exits arrive through the UnexpectedExit event of PlayerProcessManager and are uploaded as
 * "crash" on a background task. A timer, first firing after 60 seconds and then every 30, checks
 * for a hung player and resends crash records the reporter still holds. A hang is a player that
 * has run at least three minutes while player_state.json has gone three minutes without an update;
 * it is uploaded as "hang" and the player is restarted.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Signage_Launcher_PrisaNex;

/// <summary>
/// Player の生存監視（launcher 側）。
/// ① Player プロセスの異常終了を検知 → ログ送信
/// ② プロセスは生きているのに状態（応答）が止まった場合（固まった）も
///    ログ送信 → 再起動。状態の更新時刻は player_state.json で判定する。
/// </summary>
public sealed class PlayerHealthMonitor : IDisposable
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    // 状態の更新がこの時間止まっていたら固まったとみなす
    static readonly TimeSpan HangThreshold = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Allows at most one hang upload and restart per 10 minutes, so a player still stuck after a
    /// restart is not restarted on every tick.
    /// </summary>
    static readonly TimeSpan HangCooldown = TimeSpan.FromMinutes(10);
    static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    private readonly string _installRoot;
    private readonly PlayerProcessManager _player;
    private readonly DeviceLogReporter _reporter;
    private readonly Timer _timer;
    /// <summary>
    /// Set to 1 while a tick runs. A tick that finds it already 1 returns at once, so slow
    /// synchronous uploads never overlap.
    /// </summary>
    private int _busy;
    private DateTime _lastHangActionUtc = DateTime.MinValue;
    // 送れなかったクラッシュ記録の再送間隔（毎周期再試行しない）
    private DateTime _lastRetryUtc = DateTime.MinValue;

    public PlayerHealthMonitor(string installRoot, PlayerProcessManager player, DeviceLogReporter reporter)
    {
        _installRoot = installRoot;
        _player = player;
        _reporter = reporter;
        _player.UnexpectedExit += OnUnexpectedExit;
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(60), Interval);
    }

    // 送信でブロックしないよう別タスクで処理する
    private void OnUnexpectedExit(int? exitCode)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            // 正常終了（終了コード 0）は除外し、負担をかけない。
            if (exitCode == 0 && !_reporter.HasUnsentCrash())
            {
                Log("INFO", "Player は終了コード 0 で終了（正常終了とみなし送信しない）");
                return;
            }
            var msg = $"Player が異常終了しました（終了コード: {exitCode?.ToString() ?? "不明"}）。自動で再起動しています。";
            await _reporter.UploadAsync("crash", msg, exitCode, null);
            // Stamping the retry time here keeps Tick from resending for the next five minutes
            // right after this upload.
            _lastRetryUtc = DateTime.UtcNow;
        });
    }

    private void Tick()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            CheckHang();
            // 送れなかったクラッシュ記録を再送する。間隔を空けて再試行する。
            if (_reporter.HasUnsentCrash() && DateTime.UtcNow - _lastRetryUtc > RetryInterval)
            {
                _lastRetryUtc = DateTime.UtcNow;
                _reporter.UploadAsync("crash", "前回送れなかったクラッシュ記録の再送", null, null)
                    .GetAwaiter().GetResult(); // busy 内の同期処理
            }
        }
        catch (Exception ex)
        {
            Log("WARN", $"tick error: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private void CheckHang()
    {
        if (!_player.IsPlayerRunning()) return;
        DateTime? started = _player.PlayerStartTime();
        // Process.StartTime is local time, hence the comparison with DateTime.Now. A player
        // younger than three minutes gets time to write its first state.
        if (!started.HasValue || DateTime.Now - started.Value < HangThreshold) return;
        // Example: with the last hang action at 10:00 UTC, a tick at 10:07 returns here; from
        // 10:10 the check can fire again.
        if (DateTime.UtcNow - _lastHangActionUtc < HangCooldown) return;

        // 状態（応答）の停止を判定
        DateTime? updatedUtc = ReadStateUpdatedUtc();
        if (!updatedUtc.HasValue) return; // 状態ファイルが無ければ判定しない
        TimeSpan age = DateTime.UtcNow - updatedUtc.Value;
        // Example: a state written 2 minutes ago passes, while one written 4 minutes ago counts as
        // a hang.
        if (age < HangThreshold) return;

        // Stamped before the upload, so the cooldown holds even if the upload or restart throws
        // into Tick's catch.
        _lastHangActionUtc = DateTime.UtcNow;
        Log("WARN", $"Player が応答していない可能性（状態の更新が {(int)age.TotalSeconds} 秒止まっている）。ログを送って再起動する");
        _reporter.UploadAsync("hang",
                $"Player の状態が {(int)age.TotalMinutes} 分以上更新されていません（固まった可能性）。自動で再起動しました。",
                null, null)
            .GetAwaiter().GetResult(); // busy 内の同期処理
        // RestartPlayer also clears any auto-restart suppression and kills every process with the
        // player's name.
        _player.RestartPlayer();
    }

    private DateTime? ReadStateUpdatedUtc()
    {
        try
        {
            var path = Path.Combine(_installRoot, "player_state.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // updated_at_utc is preferred. If it is absent or not a date, the file's last write
            // time is used instead. Unreadable or invalid JSON gives null, which skips the hang
            // check.
            if (doc.RootElement.TryGetProperty("updated_at_utc", out var et)
                && et.TryGetDateTime(out var updatedAt))
                return updatedAt.ToUniversalTime();
            return File.GetLastWriteTimeUtc(path);
        }
        catch { return null; }
    }

    /// <summary>
    /// Unsubscribing stops further crash uploads. The timer is disposed without waiting for a tick
    /// already running.
    /// </summary>
    public void Dispose()
    {
        _player.UnexpectedExit -= OnUnexpectedExit;
        _timer.Dispose();
    }

    static void Log(string level, string message)
    {
        try { File.AppendAllText("launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}][PLAYER_HEALTH] {message}\n"); } catch { }
    }
}
