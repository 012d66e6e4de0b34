/*
 * Starts and stops one agent executable as a child process, and avoids a second copy by checking
 * both the process this instance launched and any system process with the same name as the exe.
 * StartAgent and IsAgentRunning use the same two checks, the _agentProcess handle and the name
 * lookup. StopAgent acts only on the handle this instance started, and clears it so a later
 * StartAgent launches afresh. Every outcome, caught failures included, goes through Log to the
 * console and to an append-only log file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Signage_Launcher_PrisaNex
{
    public class AgentProcessManager
    {
        /// <summary>
        /// Handle of the process this instance launched. It is null before the first start and
        /// after a successful StopAgent.
        /// </summary>
        private Process? _agentProcess;
        private readonly string _agentExePath;
        private readonly string _workingDirectory;
        /// <summary>
        /// The path is relative, so the log lands in the launcher's current working directory,
        /// which need not be next to the exe.
        /// </summary>
        private readonly string _logPath = "launcher.log";

        public AgentProcessManager(string agentExePath, string workingDirectory)
        {
            _agentExePath = agentExePath;
            _workingDirectory = workingDirectory;
        }

        private void Log(string message)
        {
            var log = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [AgentProcessManager] {message}\n";
            Console.WriteLine(log);
            // Log-file failures are swallowed so that logging cannot make StartAgent or StopAgent
            // throw.
            try { File.AppendAllText(_logPath, log); } catch { }
        }

        /// <summary>プロセス名で他プロセス検出（二重起動防止）</summary>
        private bool IsAgentRunningInSystem()
        {
            // Process names carry no extension, so C:\agent\Agent.exe is looked up as Agent. Any
            // other process with that name also counts as running.
            var name = Path.GetFileNameWithoutExtension(_agentExePath);
            return Process.GetProcessesByName(name).Length > 0;
        }

        public void StartAgent()
        {
            try
            {
                // 自プロセスが生きているか
                if (_agentProcess != null && !_agentProcess.HasExited)
                {
                    Log("Agentは既に起動中（自プロセス）");
                    return;
                }

                // 他プロセスで既にAgentが起動しているか
                if (IsAgentRunningInSystem())
                {
                    Log("Agentは既に起動中（他プロセス検出）。二重起動をスキップ");
                    return;
                }

                // This check comes after the running checks, so an agent that is already running
                // is reported even if the exe has since been removed.
                if (!File.Exists(_agentExePath))
                {
                    Log("Agent exeが見つかりません: " + _agentExePath);
                    return;
                }

                // WorkingDirectoryがなければExeの親に統一する
                string workDir = _workingDirectory;
                if (!Directory.Exists(workDir))
                {
                    Log("WorkingDirectoryが存在しません: " + workDir);
                    // Falls back to the exe's folder. If GetDirectoryName yields null, as for a
                    // root path, the current directory "." is used.
                    workDir = Path.GetDirectoryName(_agentExePath) ?? ".";
                }

                // UseShellExecute = false starts the exe directly rather than through the shell,
                // so FileName must be the executable itself.
                _agentProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = _agentExePath,
                        WorkingDirectory = workDir,
                        UseShellExecute = false
                    }
                };
                _agentProcess.Start();
                Log("Agent起動完了 (WorkingDirectory=" + workDir + ")");
            }
            catch (Exception ex)
            {
                Log("Agent起動失敗: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        public bool IsAgentRunning()
        {
            // True when either the tracked child is alive or any process with the same name
            // exists. These are the same conditions under which StartAgent skips a launch.
            return (_agentProcess != null && !_agentProcess.HasExited) || IsAgentRunningInSystem();
        }

        public void StopAgent()
        {
            try
            {
                if (_agentProcess != null && !_agentProcess.HasExited)
                {
                    _agentProcess.Kill();
                    // Waits for the kill to finish, so the handle is cleared only once the process
                    // has actually exited.
                    _agentProcess.WaitForExit();
                    Log("Agent停止完了");
                    _agentProcess = null;
                }
                else
                {
                    // An agent with the same name that was started elsewhere is not stopped by
                    // this method.
                    Log("Agentは既に停止中（自プロセス）");
                }
            }
            catch (Exception ex)
            {
                Log("Agent停止失敗: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
