/*
 * Persists the player's auto-restart suppression flag and its reason in
 * player_autostart_state.json under the install root. SetSuppressed overwrites the whole file and
 * Get reads it back, both under one lock so calls on the same instance don't interleave. Every
 * read problem (missing, blank, unparsable or unreadable file) is reported as not suppressed with
 * an empty reason, and write failures are swallowed.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Signage_Launcher_PrisaNex;

public sealed class PlayerAutoStartStateStore
{
    private sealed class AutoStartState
    {
        /// <summary>
        /// Property names are used as the JSON keys as written, so renaming one makes existing
        /// files read back with defaults.
        /// </summary>
        public bool suppress_auto_restart { get; set; }
        public string reason { get; set; } = "";
        /// <summary>
        /// Written on every save but never read back by Get.
        /// </summary>
        public string updated_at { get; set; } = "";
    }

    private readonly string _statePath;
    private readonly object _gate = new();

    public PlayerAutoStartStateStore(string installRoot)
    {
        _statePath = Path.Combine(installRoot, "player_autostart_state.json");
    }

    public (bool suppressed, string reason) Get()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return (false, "");
                }
                var raw = File.ReadAllText(_statePath);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return (false, "");
                }
                var state = JsonSerializer.Deserialize<AutoStartState>(raw);
                if (state == null)
                {
                    return (false, "");
                }
                return (state.suppress_auto_restart, state.reason ?? "");
            }
            catch
            {
                return (false, "");
            }
        }
    }

    public void SetSuppressed(bool suppressed, string reason)
    {
        lock (_gate)
        {
            try
            {
                var state = new AutoStartState
                {
                    suppress_auto_restart = suppressed,
                    reason = reason ?? "",
                    updated_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                };
                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_statePath, json);
            }
            catch
            {
            }
        }
    }
}
