/*
 * Stores a dev override mode, enabled or dev-disabled with an expiry, as indented JSON in the
 * machine-wide program data folder, and appends a tab-separated audit line for each change. Load
 * never throws: a missing, unparsable or unknown-mode file reads as a fresh enabled state. Resolve
 * turns a dev-disabled state that has expired or has no expiry back into enabled and saves it,
 * while Enable and DisableForHours write new states directly. The service worker reads the mode
 * through Load to decide whether to restart the tray.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// JSON names are snake_case; a fresh instance reads as enabled with no expiry.
    /// </summary>
    internal sealed class LauncherDevOverrideState
    {
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "enabled";

        [JsonPropertyName("expires_at_utc")]
        public DateTime? ExpiresAtUtc { get; set; }

        [JsonPropertyName("updated_by")]
        public string UpdatedBy { get; set; } = "";

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";

        [JsonPropertyName("updated_at_utc")]
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }

    internal sealed class LauncherDevOverrideManager
    {
        private readonly string _statePath;
        private readonly string _auditLogPath;
        private readonly JsonSerializerOptions _jsonOpt = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// The folder is created here so Save and Audit can write without checking for it.
        /// </summary>
        public LauncherDevOverrideManager()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PrisaNex", "launcher");
            Directory.CreateDirectory(dir);
            _statePath = Path.Combine(dir, "dev_override.json");
            _auditLogPath = Path.Combine(dir, "dev_override_audit.log");
        }

        public LauncherDevOverrideState Load()
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return EnabledState();
                }

                var json = File.ReadAllText(_statePath);
                var state = JsonSerializer.Deserialize<LauncherDevOverrideState>(json);
                if (state == null)
                {
                    return EnabledState();
                }

                // Mode is compared case-insensitively; any other value, null included, falls back
                // to enabled.
                if (!string.Equals(state.Mode, "enabled", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(state.Mode, "dev-disabled", StringComparison.OrdinalIgnoreCase))
                {
                    return EnabledState();
                }

                return state;
            }
            catch
            {
                return EnabledState();
            }
        }

        public LauncherDevOverrideState Resolve()
        {
            var state = Load();
            if (!string.Equals(state.Mode, "dev-disabled", StringComparison.OrdinalIgnoreCase))
            {
                return state;
            }

            // A missing expiry counts as expired, and so does now equal to the expiry, e.g. expiry
            // 10:00:00 checked at 10:00:00 yields enabled.
            if (state.ExpiresAtUtc == null || DateTime.UtcNow >= state.ExpiresAtUtc.Value)
            {
                var audit = CurrentOperator();
                var enabled = EnabledState();
                enabled.UpdatedBy = audit;
                enabled.UpdatedAtUtc = DateTime.UtcNow;
                enabled.Reason = "dev-disable expired";
                Save(enabled);
                Audit("DEV_DISABLE_EXPIRED", audit, "auto", "dev-disable expired");
                return enabled;
            }

            return state;
        }

        public LauncherDevOverrideState Enable(string reason, string by)
        {
            var state = EnabledState();
            state.UpdatedBy = by;
            state.UpdatedAtUtc = DateTime.UtcNow;
            state.Reason = reason;
            Save(state);
            Audit("DEV_ENABLE_REQUESTED", by, "dev-enable", reason);
            return state;
        }

        /// <summary>
        /// hours is used as given; zero or a negative value yields an expiry that Resolve treats as
        /// already passed.
        /// </summary>
        public LauncherDevOverrideState DisableForHours(int hours, string reason, string by)
        {
            var state = new LauncherDevOverrideState
            {
                Mode = "dev-disabled",
                ExpiresAtUtc = DateTime.UtcNow.AddHours(hours),
                UpdatedBy = by,
                UpdatedAtUtc = DateTime.UtcNow,
                Reason = reason
            };
            Save(state);
            Audit("DEV_DISABLE_REQUESTED", by, $"dev-disable --hours {hours}", reason);
            return state;
        }

        public static bool IsAdmin()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string CurrentOperator()
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }

        /// <summary>
        /// Rewrites the whole file; unlike Audit, write errors propagate to the caller.
        /// </summary>
        private void Save(LauncherDevOverrideState state)
        {
            var json = JsonSerializer.Serialize(state, _jsonOpt);
            File.WriteAllText(_statePath, json);
        }

        private void Audit(string evt, string by, string command, string reason)
        {
            try
            {
                // Time is written in UTC and fields are tab-separated, one event per line.
                string line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC\t{evt}\toperator={by}\tcommand={command}\treason={reason}\n";
                File.AppendAllText(_auditLogPath, line);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// A new object each call, so callers can change its fields without affecting other states.
        /// </summary>
        private static LauncherDevOverrideState EnabledState()
        {
            return new LauncherDevOverrideState
            {
                Mode = "enabled",
                ExpiresAtUtc = null,
                UpdatedBy = "",
                Reason = "",
                UpdatedAtUtc = DateTime.UtcNow
            };
        }

        public static string FormatStatus(LauncherDevOverrideState state)
        {
            // A null mode is shown as enabled, and the text is lowercased for display.
            string mode = (state.Mode ?? "enabled").Trim().ToLowerInvariant();
            string expiresText = state.ExpiresAtUtc.HasValue
                ? state.ExpiresAtUtc.Value.ToString("yyyy-MM-dd HH:mm:ss 'UTC'")
                : "-";
            string remaining = "-";
            if (mode == "dev-disabled" && state.ExpiresAtUtc.HasValue)
            {
                var remain = state.ExpiresAtUtc.Value - DateTime.UtcNow;
                if (remain < TimeSpan.Zero)
                {
                    remain = TimeSpan.Zero;
                }
                // Casting TotalHours keeps hours past a day while Minutes stays 0 to 59, e.g. 25.5
                // hours left prints 25h 30m; a past expiry prints 0h 0m.
                remaining = $"{(int)remain.TotalHours}h {remain.Minutes}m";
            }

            return
                $"mode: {mode}\n" +
                $"expires_at_utc: {expiresText}\n" +
                $"remaining: {remaining}\n" +
                $"updated_by: {state.UpdatedBy}\n" +
                $"updated_at_utc: {state.UpdatedAtUtc:yyyy-MM-dd HH:mm:ss} UTC\n" +
                $"reason: {state.Reason}";
        }
    }
}
