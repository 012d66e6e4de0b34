/*
 * Carries out the Player operations from the service side without launching any process. Starting
 * clears the auto-start suppression flag in the shared state file, restarting also kills the
 * running Player processes, and the tray's supervision relaunches the Player. Static helpers set
 * the default output volume through NAudio and capture the primary screen as PNG bytes for remote
 * commands.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NAudio.CoreAudioApi;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// サービス側の Player 操作。Player の起動・監視はトレイが行うので、
    /// 共有の player_autostart_state.json とプロセス停止を通してトレイに任せる。
    /// </summary>
    public sealed class RemotePlayerControl : IPlayerControl
    {
        private readonly string _playerProcessName;
        /// <summary>
        /// The store is rooted at the base directory of the running process. This must be the same
        /// folder the tray passes to its own store, so that both read the same state file.
        /// </summary>
        private readonly PlayerAutoStartStateStore _autoStartStateStore =
            new PlayerAutoStartStateStore(AppDomain.CurrentDomain.BaseDirectory);

        public RemotePlayerControl(string playerProcessName)
        {
            _playerProcessName = playerProcessName;
        }

        /// <summary>抑止を解除すればトレイが Player を起動する。</summary>
        public void StartPlayer()
        {
            // Only clears suppression. A Player that is already running is left as it is.
            _autoStartStateStore.SetSuppressed(false, "remote_start");
        }

        /// <summary>Player を止めればトレイが起動し直す。</summary>
        public void RestartPlayer()
        {
            // Suppression is cleared before the kill, so the tray's next supervision tick starts
            // the Player again instead of leaving it stopped.
            _autoStartStateStore.SetSuppressed(false, "remote_restart");
            foreach (var p in Process.GetProcessesByName(_playerProcessName))
            {
                try
                {
                    p.Kill();
                    // Each kill waits up to 10 seconds. A failure on one process is ignored, and
                    // the loop moves on to the next.
                    p.WaitForExit(10000);
                }
                catch { }
            }
        }

        /// <summary>Player のプロセスがなくなるまで待つ（最長 timeout）。なくなれば true。</summary>
        public bool WaitForPlayerExit(TimeSpan timeout)
        {
            // Polls every 200 ms. The deadline is checked only while processes remain, so if the
            // Player has already exited the method returns true at once, even with a zero timeout.
            for (var until = DateTime.UtcNow + timeout; Process.GetProcessesByName(_playerProcessName).Length > 0; Thread.Sleep(200))
            {
                if (DateTime.UtcNow >= until) return false;
            }
            return true;
        }

        public static bool SetVolume(int percent)
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // The percentage is clamped to 0–100 before scaling: 150 becomes 1.0, -5 becomes
                // 0.0 and 37 becomes 0.37.
                dev.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Max(0, Math.Min(100, percent)) / 100f;
                return true;
            }
            catch { return false; }
        }

        /// <summary>プライマリ画面の PNG。取れない環境では null。</summary>
        public static byte[]? CaptureScreen()
        {
            try
            {
                // Any failure, including having no screen available, returns null.
                var bounds = Screen.PrimaryScreen!.Bounds;
                using var bmp = new Bitmap(bounds.Width, bounds.Height);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                using var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
            catch { return null; }
        }
    }
}
