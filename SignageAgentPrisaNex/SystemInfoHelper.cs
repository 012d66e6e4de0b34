/*
 * Reads and sets display brightness and master volume, and samples CPU, memory, network, power and
 * disk state, through WMI, performance counters, NAudio Core Audio and WinForms power info. The
 * setters swallow every error. The brightness, volume and disk getters return null when a value
 * cannot be read, so callers can tell unknown from zero, while the CPU and memory reads are
 * unguarded. SystemInfoSnapshot holds one such sample for AgentService.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using NAudio.CoreAudioApi;

namespace SignageAgentPrisaNex
{
    public static class SystemInfoHelper
    {
        public static void SetBrightness(int value)
        {
            try
            {
                // Sets every monitor instance the WMI brightness class exposes; the arguments are
                // a timeout of 1 and the target level.
                var brightness = new ManagementClass("WmiMonitorBrightnessMethods");
                brightness.Scope = new ManagementScope(@"\\.\root\wmi");
                foreach (ManagementObject obj in brightness.GetInstances())
                    obj.InvokeMethod("WmiSetBrightness", new object[] { 1, value });
            }
            catch { }
        }

        public static void SetMasterVolume(int value)
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // Maps a 0 to 100 level onto the 0 to 1 scalar, for example 75 gives 0.75, while
                // 150 clamps to 1 and -5 clamps to 0.
                dev.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(value / 100f, 0f, 1f);
            }
            catch { }
        }

        public static int? GetBrightness()
        {
            try
            {
                var brightness = new ManagementClass("WmiMonitorBrightness");
                brightness.Scope = new ManagementScope(@"\\.\root\wmi");
                // Returns the first instance's level; with no instances or on error the result is
                // null.
                foreach (ManagementObject obj in brightness.GetInstances())
                    return Convert.ToInt32(obj["CurrentBrightness"]);
            }
            catch { }
            return null;
        }

        public static int? GetMasterVolume()
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // The cast truncates, so a scalar of 0.756 reports 75.
                return (int)(dev.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
            }
            catch { }
            return null;
        }

        public static double GetCpuUsage()
        {
            using var cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first sample of this rate counter reads 0, so the second sample after the pause
            // gives usage over those 500 ms.
            cpu.NextValue();
            Thread.Sleep(500);
            return Math.Round(cpu.NextValue(), 2);
        }

        public static double GetMemoryUsage()
        {
            using var mem = new PerformanceCounter("Memory", "% Committed Bytes In Use");
            return Math.Round(mem.NextValue(), 2);
        }

        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static string GetPowerStatus()
        {
            try
            {
                var status = SystemInformation.PowerStatus;
                // BatteryLifePercent is a fraction, so 0.85 gives text such as "Online, Battery:
                // 85%".
                return $"{status.PowerLineStatus}, Battery: {status.BatteryLifePercent * 100}%";
            }
            catch
            {
                return "Unknown";
            }
        }

        public static (double? freeGB, double? freePercent) GetDiskFreeSpace(string driveLetter = "C")
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                // Matches by name prefix, so "C" finds "C:\"; the first matching drive is used.
                var drive = drives.FirstOrDefault(d => d.Name.StartsWith(driveLetter, StringComparison.OrdinalIgnoreCase));
                if (drive != null && drive.IsReady)
                {
                    // Bytes to gigabytes, for example 53687091200 bytes gives 50.
                    double freeGB = Math.Round(drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0, 2);
                    // Share of the total size, rounded to two decimals, for example 50 GB free of
                    // 200 GB gives 25.
                    double freePercent = Math.Round((double)drive.AvailableFreeSpace * 100 / drive.TotalSize, 2);
                    return (freeGB, freePercent);
                }
            }
            catch { }
            // 取れないときは 0（満杯）ではなく不明（null）を返す
            return (null, null);
        }
    }

    /// <summary>
    /// One tick's readings; nullable members carry values that could not be read rather than zero.
    /// </summary>
    public class SystemInfoSnapshot
    {
        public DateTime Timestamp { get; set; }
        public double CpuUsage { get; set; }
        public double MemoryUsage { get; set; }
        public bool NetworkAvailable { get; set; }
        public string PowerStatus { get; set; } = string.Empty;
        public double? DiskFreeGB { get; set; }
        public double? DiskFreePercent { get; set; }
        public int? Brightness { get; set; }
        public int? Volume { get; set; }
    }
}
