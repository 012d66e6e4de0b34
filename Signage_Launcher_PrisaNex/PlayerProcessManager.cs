/*
 * Starts, stops and restarts the player executable and keeps it running under a persisted
 * auto-restart policy. It tracks the process it launched and also counts any other process with
 * the executable's name as the player. EnsurePlayerRunningWithPolicy is the watchdog step: it
 * notices a player that was running and is now gone, raises UnexpectedExit unless a stop marked
 * the exit as expected, and starts it again unless suppression is recorded in
 * PlayerAutoStartStateStore. Explicit starts and restarts clear that suppression;
 * StopPlayerWithSuppression sets it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Signage_Launcher_PrisaNex;

public class PlayerProcessManager : IPlayerControl
{
    /// <summary>
    /// Only the process this class launched; its exit code is the only one this class can report.
    /// </summary>
    private Process? _playerProcess;
    private readonly string _playerExePath;
    private readonly string _playerProcessName;
    private readonly PlayerAutoStartStateStore _autoStartStateStore;
    /// <summary>
    /// True after a check found the player running; cleared when the loss is handled, so each
    /// disappearance is reported once.
    /// </summary>
    private bool _wasRunning;
    /// <summary>予期しない Player 終了を検知した時に発火する（終了コードを渡す）。</summary>
    public event Action<int?>? UnexpectedExit;

    /// <summary>想定内の終了のとき、しばらく UnexpectedExit を抑止する</summary>
    public void MarkExpectedExit(TimeSpan window)
    {
        // A later call replaces the deadline, even with an earlier one.
        _expectedExitUntilUtc = DateTime.UtcNow + window;
    }

    /// <summary>現在動いている Player プロセスの起動時刻（固まり検知の目安）</summary>
    public DateTime? PlayerStartTime()
    {
        try
        {
            // Prefers the held process, else the first live process of the same name, so a player
            // started elsewhere is also timed. Any exception gives null.
            Process? p = _playerProcess != null && !_playerProcess.HasExited
                ? _playerProcess
                : Process.GetProcessesByName(_playerProcessName).FirstOrDefault(x => !x.HasExited);
            return p?.StartTime;
        }
        catch { return null; }
    }


    /// <summary>
    /// Relative path, so the file lands in the current working directory.
    /// </summary>
    private readonly string _logPath = "launcher.log";
    private DateTime _lastSuppressedLogAt = DateTime.MinValue;
    // この時刻より前に Player が終了したなら「想定内の終了」とみなす
    private DateTime _expectedExitUntilUtc = DateTime.MinValue;
    // 直近に観測した Player の終了コード
    private int? _lastExitCode;

    public PlayerProcessManager(string playerExePath, PlayerAutoStartStateStore autoStartStateStore)
    {
        _playerExePath = playerExePath;
        _playerProcessName = Path.GetFileNameWithoutExtension(playerExePath);
        _autoStartStateStore = autoStartStateStore;
    }

    private void Log(string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [PlayerProcessManager] {message}\n";
        Console.WriteLine(line);
        File.AppendAllText(_logPath, line);
    }

    public void StartPlayer()
    {
        // 明示起動は、自動再起動抑止を解除して起動する
        ClearAutoRestartSuppression("explicit_start");
        StartPlayerInternal(true);
    }

    private void StartPlayerInternal(bool ignoreSuppression)
    {
        try
        {
            // Example: while suppressed and called every 5 seconds, the first skip is logged at
            // once because the last log time starts at MinValue; later skips are logged at most
            // every 30 seconds.
            if (!ignoreSuppression && IsAutoRestartSuppressed(out string reason))
            {
                DateTime now = DateTime.Now;
                if ((now - _lastSuppressedLogAt).TotalSeconds >= 30)
                {
                    _lastSuppressedLogAt = now;
                    Log("自動起動抑止中のためPlayer起動をスキップ reason=" + reason);
                }
                return;
            }

            // A same-named player started elsewhere also counts, so no second copy is launched.
            if (IsPlayerRunning())
            {
                Log("Playerは既に起動中");
                return;
            }

            if (!File.Exists(_playerExePath))
            {
                Log("Player exeが見つかりません: " + _playerExePath);
                return;
            }

            // The working directory is the executable's folder, or the current one if the path has
            // no directory part.
            string workingDir = Path.GetDirectoryName(_playerExePath) ?? ".";
            _playerProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _playerExePath,
                    WorkingDirectory = workingDir,
                    UseShellExecute = false
                }
            };

            _playerProcess.Start();
            Log("Player起動コマンド実行");
        }
        catch (Exception ex)
        {
            Log("Player起動失敗: " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    public bool IsPlayerRunning()
    {
        // When the held process has exited, its exit code is saved for
        // EnsurePlayerRunningWithPolicy and the reference is dropped. Players not launched here
        // leave the code null.
        if (_playerProcess != null)
        {
            if (!_playerProcess.HasExited)
            {
                return true;
            }
            // 終了を検知した時点で終了コードを記録しておく
            try { _lastExitCode = _playerProcess.ExitCode; } catch { _lastExitCode = null; }
            // The name lookup below then decides the result, disposing each Process object it
            // checks.
            _playerProcess = null;
        }

        // 保持プロセスが死んでいても、外部起動の Player があれば「起動中」とみなす
        return Process.GetProcessesByName(_playerProcessName).Count(p => { using (p) return !p.HasExited; }) > 0;
    }

    /// <summary>動いている Player のプロセスが終わるまで待つ（最長 timeout）。</summary>
    public bool WaitForPlayerExit(TimeSpan timeout) => new RemotePlayerControl(_playerProcessName).WaitForPlayerExit(timeout);

    public void StopPlayer()
    {
        StopPlayerInternal(false, "");
    }

    public void StopPlayerWithSuppression(string reason)
    {
        // A blank reason becomes manual_stop.
        StopPlayerInternal(true, string.IsNullOrWhiteSpace(reason) ? "manual_stop" : reason);
    }

    private void StopPlayerInternal(bool suppressAutoRestart, string reason)
    {
        // Marked first, so the kill below falls inside a 60-second window and
        // EnsurePlayerRunningWithPolicy does not report it as unexpected.
        MarkExpectedExit(TimeSpan.FromSeconds(60));
        try
        {
            if (suppressAutoRestart)
            {
                SuppressAutoRestart(string.IsNullOrWhiteSpace(reason) ? "manual_stop" : reason);
            }

            bool stopped = false;
            // The held process is killed and awaited first. The name loop then stops copies
            // started elsewhere, ignoring any process that fails to die.
            if (_playerProcess != null && !_playerProcess.HasExited)
            {
                _playerProcess.Kill();
                _playerProcess.WaitForExit();
                stopped = true;
            }
            _playerProcess = null;

            // 保持プロセス以外（外部起動分）もすべて停止する
            foreach (var p in Process.GetProcessesByName(_playerProcessName))
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                        p.WaitForExit();
                        stopped = true;
                    }
                }
                catch
                {
                }
            }

            // The log line shows whether anything was actually killed.
            if (stopped)
            {
                Log("Player停止コマンド実行");
            }
            else
            {
                Log("Playerは既に停止中");
            }
        }
        catch (Exception ex)
        {
            Log("Player停止失敗: " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    public void RestartPlayer()
    {
        // 再起動は正常系の操作のため、自動再起動抑止があれば解除する
        ClearAutoRestartSuppression("explicit_restart");
        Log("Player再起動コマンド実行");
        StopPlayerInternal(false, "");
        Thread.Sleep(500);
        // Passing true bypasses the suppression check, which was cleared above anyway.
        StartPlayerInternal(true);
    }

    /// <summary>
    /// Example: one call sees the player running and sets _wasRunning. The player then exits with
    /// code 3. On the next call, IsPlayerRunning records 3 and returns false, so UnexpectedExit(3)
    /// fires if the last stop's window has passed, and the player is started again unless
    /// suppressed.
    /// </summary>
    public void EnsurePlayerRunningWithPolicy()
    {
        if (IsPlayerRunning())
        {
            _wasRunning = true;
            return;
        }

        // 稼働中だったのに止まっていたら「予期しない終了」とみなし、
        // コールバックで通知する
        if (_wasRunning)
        {
            _wasRunning = false;
            int? exitCode = _lastExitCode;
            _lastExitCode = null;
            // Inside the window set by MarkExpectedExit the loss is accepted silently, but the
            // start below still runs.
            if (DateTime.UtcNow > _expectedExitUntilUtc)
            {
                Log("Player が想定外に終了 exit_code=" + (exitCode?.ToString() ?? "unknown"));
                // Subscriber exceptions are swallowed so the restart still happens.
                try { UnexpectedExit?.Invoke(exitCode); } catch { }
            }
        }

        // Passing false means a recorded suppression keeps the player down. Before the player has
        // ever been seen running, this just starts it with no event.
        StartPlayerInternal(false);
    }

    public void SuppressAutoRestart(string reason)
    {
        // The store swallows write failures, so this log line does not prove the flag was saved.
        _autoStartStateStore.SetSuppressed(true, reason);
        Log("自動再起動抑止を有効化 reason=" + reason);
    }

    public void ClearAutoRestartSuppression(string reason)
    {
        _autoStartStateStore.SetSuppressed(false, reason);
        Log("自動再起動抑止を解除 reason=" + reason);
    }

    public bool IsAutoRestartSuppressed(out string reason)
    {
        // Read from the file on each call, so a flag written by another store instance on the same
        // path is seen.
        var state = _autoStartStateStore.Get();
        reason = state.reason;
        return state.suppressed;
    }
}
