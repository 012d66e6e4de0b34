/*
 * Starts a process in the active console session from a service by using the logged-on user's
 * token. It gets the session ID, queries the user token, duplicates it as a primary token, builds
 * an environment block from that token, and calls CreateProcessAsUser on the interactive desktop.
 * Each step needs the handle from the step before, and the finally block releases whatever was
 * acquired. Failures return false with a short reason string rather than throwing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// サービス（セッション 0）からログオン中ユーザーのセッションにプロセスを起動する（Win32）。
    /// </summary>
    internal static class SessionLauncher
    {
        /// <summary>
        /// The session ID that WTSGetActiveConsoleSessionId returns when no session is attached to
        /// the console.
        /// </summary>
        private const uint InvalidSessionId = 0xFFFFFFFF;
        /// <summary>
        /// Win32 error for "no token". It is reported as no logged-on user.
        /// </summary>
        private const int ErrorNoToken = 1008;
        private const uint MaximumAllowed = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNoWindow = 0x08000000;

        /// <summary>
        /// Field order and types follow the Win32 STARTUPINFOW layout. cb must hold the marshalled
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string? lpReserved;
            public string? lpDesktop;
            public string? lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>アクティブなコンソールセッション。取得できなければ null。</summary>
        public static uint? ActiveSessionId()
        {
            try
            {
                uint sid = WTSGetActiveConsoleSessionId();
                // Having no console session maps to null, the same result as a P/Invoke failure.
                return sid == InvalidSessionId ? null : sid;
            }
            catch
            {
                return null;
            }
        }

        public static bool IsRunningInSession(string processName, uint sessionId)
        {
            // Each Process object is disposed inside the predicate. A process that exits or denies
            // access while it is being read counts as a non-match.
            return Process.GetProcessesByName(processName).Count(p =>
            {
                using (p) try { return p.SessionId == sessionId; } catch { return false; }
            }) > 0;
        }

        public static bool StartInActiveSession(string exe, string args, string workDir, out string err)
        {
            err = "";
            IntPtr userToken = IntPtr.Zero, primary = IntPtr.Zero, env = IntPtr.Zero;
            try
            {
                uint? sid = ActiveSessionId();
                // A null session short-circuits before WTSQueryUserToken, so userToken stays zero
                // and nothing is closed for it.
                if (sid == null || !WTSQueryUserToken(sid.Value, out userToken))
                {
                    int code = Marshal.GetLastWin32Error();
                    err = code == ErrorNoToken || sid == null ? "no_logged_on_user" : "WTSQueryUserToken failed: " + code;
                    return false;
                }
                // The queried token is duplicated as a primary token with maximum allowed access,
                // and the duplicate is what creates the process.
                if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary))
                {
                    err = "DuplicateTokenEx failed: " + Marshal.GetLastWin32Error();
                    return false;
                }
                // With inherit set to false, the block holds only the user's environment, not the
                // service's variables.
                if (!CreateEnvironmentBlock(out env, primary, false))
                {
                    err = "CreateEnvironmentBlock failed: " + Marshal.GetLastWin32Error();
                    return false;
                }
                // Targets the interactive window station and its default desktop.
                var si = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
                // The exe path is quoted so that spaces in the install path do not split the
                // command line. args are appended as given.
                if (!CreateProcessAsUser(primary, null, $"\"{exe}\" {args}", IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment | CreateNoWindow, env, workDir, ref si, out var pi))
                {
                    err = "CreateProcessAsUser failed: " + Marshal.GetLastWin32Error();
                    return false;
                }
                // Both handles are closed at once, so the caller learns only whether the launch
                // succeeded, not the process ID.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            finally
            {
                // Each handle is released only if it was set, so every early return is covered.
                if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
                if (primary != IntPtr.Zero) CloseHandle(primary);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }
    }
}
