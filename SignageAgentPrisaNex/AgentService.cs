/*
 * Runs a periodic agent, either as a Windows service or from a console, that applies queued
 * brightness and volume commands and then reports system metrics. On each timer tick it reads and
 * consumes a command file beside the executable and applies each entry through SystemInfoHelper.
 * It then samples metrics into a SystemInfoSnapshot and re-resolves the device ID, auth token and
 * API base URL, so config edits apply without a restart. Finally it posts the metrics as JSON to a
 * status endpoint and writes the same JSON to agent_status.json. A tick that finds no device ID
 * stops after sampling, so it neither uploads nor writes the status file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SignageAgentPrisaNex
{
    public class AgentService : ServiceBase
    {
        /// <summary>
        /// Created by OnStart or StartInteractive and null before that, which is why both stop
        /// paths use the null-conditional dispose; callbacks run on thread-pool threads.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Relative endpoint path, appended to the resolved API base URL by CombineUrl.
        /// </summary>
        private static readonly string DefaultStatusUpdatePath = "/prisanex/stb_management/stb_status_update.php";

        /// <summary>
        /// One entry of command_queue.json; the lowercase property names match the JSON keys
        /// because System.Text.Json matches names case-sensitively by default, and entries without
        /// a value are skipped by DoWork.
        /// </summary>
        public class CommandItem
        {
            public string command { get; set; }
            public int? value { get; set; }
        }

        public AgentService()
        {
            this.ServiceName = "SignageAgentPrisaNex";
        }

        protected override void OnStart(string[] args)
        {
            // A zero due time runs the first tick immediately; the period is read once here, so
            // changing AGENT_INTERVAL_MINUTES takes effect only after a restart.
            _timer = new Timer(DoWork, null, TimeSpan.Zero, GetAgentPeriod());
        }

        protected override void OnStop()
        {
            _timer?.Dispose();
        }

        public void StartInteractive()
        {
            // Same schedule as OnStart, for console runs where the service host never calls
            // OnStart.
            _timer = new Timer(DoWork, null, TimeSpan.Zero, GetAgentPeriod());
        }

        public void StopInteractive()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// Missing, non-numeric, zero or negative values fall back to 60 minutes; for example "15"
        /// gives 15 minutes, while "0" or "abc" gives 60.
        /// </summary>
        private static TimeSpan GetAgentPeriod()
        {
            string raw = (Environment.GetEnvironmentVariable("AGENT_INTERVAL_MINUTES") ?? "").Trim();
            if (int.TryParse(raw, out var m) && m > 0)
                return TimeSpan.FromMinutes(m);
            return TimeSpan.FromMinutes(60);
        }

        private static string GetEnvTrim(string key) =>
            (Environment.GetEnvironmentVariable(key) ?? "").Trim();

        /// <summary>
        /// Succeeds only for a string property that is non-empty after trimming; on any other
        /// outcome the out value is reset to empty, so callers guard each call with a blank check
        /// to avoid erasing a value already found.
        /// </summary>
        private static bool TryReadJsonString(JsonElement root, string prop, out string value)
        {
            value = "";
            if (!root.TryGetProperty(prop, out var el)) return false;
            if (el.ValueKind != JsonValueKind.String) return false;
            value = (el.GetString() ?? "").Trim();
            return value.Length > 0;
        }

        /// <summary>
        /// Environment variables take precedence; each still-blank field is then taken from the
        /// first JSON candidate that has it. A blank device ID then falls back to device_id.dat
        /// files, and a blank API URL falls back to a local-host default. The auth token may stay
        /// empty.
        /// </summary>
        private static (string deviceId, string authToken, string apiBaseUrl) ResolveAgentConfig()
        {
            var deviceId = GetEnvTrim("DEVICE_ID");
            var authToken = GetEnvTrim("AUTH_TOKEN");
            var apiBaseUrl = GetEnvTrim("API_BASE_URL");
            var baseDir = (AppDomain.CurrentDomain.BaseDirectory ?? "").Trim();
            // Parent of the executable's directory, searched before the directory itself.
            var installRoot = Path.GetFullPath(Path.Combine(baseDir, ".."));
            var jsonCandidates = new[]
            {
                Path.Combine(installRoot, "appsettings.json"),
                Path.Combine(baseDir, "appsettings.json"),
                @"C:\PrisaNex_SignagePlayer\appsettings.json",
            };
            // Every existing candidate is read even after all fields are found, but later files
            // only fill fields that are still blank, so the earliest file wins per field.
            foreach (var path in jsonCandidates)
            {
                // A missing, unreadable or malformed file is skipped silently and the next
                // candidate is tried.
                try
                {
                    if (!File.Exists(path)) continue;
                    using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
                    var root = doc.RootElement;
                    if (string.IsNullOrWhiteSpace(deviceId))
                        TryReadJsonString(root, "device_id", out deviceId);
                    if (string.IsNullOrWhiteSpace(authToken))
                        TryReadJsonString(root, "auth_token", out authToken);
                    if (string.IsNullOrWhiteSpace(apiBaseUrl))
                    {
                        // The ApiBaseUrl key is preferred over api_base_url when both are present.
                        if (!TryReadJsonString(root, "ApiBaseUrl", out apiBaseUrl))
                            TryReadJsonString(root, "api_base_url", out apiBaseUrl);
                    }
                }
                catch
                {
                }
            }
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                var candA = Path.Combine(baseDir, "config", "device_id.dat");
                var candB = Path.Combine(installRoot, "config", "device_id.dat");
                var candProg = @"C:\Program Files\SignagePlayer\config\device_id.dat";
                // The first file with non-blank trimmed content wins and ends the search.
                foreach (var cand in new[] { candA, candB, candProg })
                {
                    try
                    {
                        if (!File.Exists(cand)) continue;
                        var d = (File.ReadAllText(cand, Encoding.UTF8) ?? "").Trim();
                        if (!string.IsNullOrWhiteSpace(d)) { deviceId = d; break; }
                    }
                    catch
                    {
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                apiBaseUrl = "http://localhost";
            return (deviceId.Trim(), authToken.Trim(), apiBaseUrl.Trim());
        }

        /// <summary>
        /// Ensures exactly one slash at the join, for example base "a/" with path "b" gives "a/b",
        /// and base "a" with path "/b" also gives "a/b".
        /// </summary>
        private static string CombineUrl(string baseUrl, string path)
        {
            var b = (baseUrl ?? "").Trim().TrimEnd('/');
            var p = (path ?? "").Trim();
            if (!p.StartsWith("/", StringComparison.Ordinal))
                p = "/" + p;
            return b + p;
        }

        private void DoWork(object? state)
        {
            try
            {
                string cmdPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "command_queue.json");
                // Command failures, including a malformed file, are only logged, so the metrics
                // report below still runs.
                if (File.Exists(cmdPath))
                {
                    var raw = File.ReadAllText(cmdPath, Encoding.UTF8);
                    // Deleting before parsing also discards a malformed queue, whose parse error
                    // is then logged once.
                    File.Delete(cmdPath); // 読んだキューは消費済み（次の周期で再適用しない）
                    // The file must hold a JSON array; a single object throws and is logged by the
                    // catch below.
                    var commands = JsonSerializer.Deserialize<CommandItem[]>(raw);
                    if (commands != null)
                    {
                        foreach (var cmd in commands)
                        {
                            // Command names match exactly and case-sensitively, and unknown names
                            // are ignored; volume values are clamped by SetMasterVolume, while
                            // brightness values go to WMI as given.
                            if (cmd.command == "brightness" && cmd.value.HasValue)
                            {
                                int v = cmd.value.GetValueOrDefault();
                                SystemInfoHelper.SetBrightness(v);
                                Console.WriteLine($"[CMD] Set brightness: {v}");
                            }
                            if (cmd.command == "volume" && cmd.value.HasValue)
                            {
                                int v = cmd.value.GetValueOrDefault();
                                SystemInfoHelper.SetMasterVolume(v);
                                Console.WriteLine($"[CMD] Set volume: {v}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CMD] {ex.Message}");
            }

            // Metrics are sampled before the device ID check, and the CPU reading blocks the tick
            // for about half a second.
            var (diskFree, diskPercent) = SystemInfoHelper.GetDiskFreeSpace("C");
            var snapshot = new SystemInfoSnapshot
            {
                Timestamp = DateTime.Now,
                CpuUsage = SystemInfoHelper.GetCpuUsage(),
                MemoryUsage = SystemInfoHelper.GetMemoryUsage(),
                NetworkAvailable = SystemInfoHelper.IsNetworkAvailable(),
                PowerStatus = SystemInfoHelper.GetPowerStatus(),
                DiskFreeGB = diskFree,
                DiskFreePercent = diskPercent,
                Brightness = SystemInfoHelper.GetBrightness(),
                Volume = SystemInfoHelper.GetMasterVolume()
            };

            var (deviceId, authToken, apiBaseUrl) = ResolveAgentConfig();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                Console.WriteLine($"[{snapshot.Timestamp}] device_id unset, skip");
                return;
            }

            // Anonymous property names become the JSON keys verbatim; a blank token is serialized
            // as JSON null, and the timestamp is local time in 24-hour format.
            var payload = new
            {
                device_id = deviceId,
                auth_token = string.IsNullOrWhiteSpace(authToken) ? null : authToken,
                cpu_usage = snapshot.CpuUsage,
                memory_usage = snapshot.MemoryUsage,
                network_available = snapshot.NetworkAvailable,
                power_status = snapshot.PowerStatus,
                disk_free_gb = snapshot.DiskFreeGB,
                disk_free_percent = snapshot.DiskFreePercent,
                brightness = snapshot.Brightness,
                volume = snapshot.Volume,
                system_info_timestamp = snapshot.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")
            };
            var json = JsonSerializer.Serialize(payload);
            try
            {
                // A new client is created and disposed every tick; .Result blocks the timer thread
                // until the reply arrives, and non-success status codes do not throw, so they are
                // only logged.
                using var client = new HttpClient();
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var updateUrl = CombineUrl(apiBaseUrl, DefaultStatusUpdatePath);
                var response = client.PostAsync(updateUrl, content).Result;
                var responseBody = response.Content.ReadAsStringAsync().Result;
                Console.WriteLine($"[{snapshot.Timestamp}] API: {response.StatusCode} url={updateUrl}");
            }
            catch (Exception httpEx)
            {
                Console.WriteLine($"[{snapshot.Timestamp}] API error: {httpEx.Message}");
            }
            // Outside the HTTP try, so the local status file is written whether or not the post
            // succeeded.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent_status.json"), json, Encoding.UTF8);
        }
    }
}
