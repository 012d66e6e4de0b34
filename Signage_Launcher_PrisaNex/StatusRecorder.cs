/*
 * Holds the launcher's current status in one shared LauncherStatus object and writes it as
 * indented JSON to LauncherStatus.FilePath. Setters change fields under Gate and raise the _dirty
 * flag. A timer created by the first Init call runs Flush right away and then every 3 seconds,
 * writing only when something changed. Snapshot gives callers a separate copy stamped with the
 * current time.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Signage_Launcher_PrisaNex;

/// <summary>
/// launcher の現在状態を状態ファイルに書く（約3秒に1回、変更があった時のみ）。
/// </summary>
public static class StatusRecorder
{
    static readonly object Gate = new();
    static readonly LauncherStatus Current = new();
    /// <summary>
    /// Starts true so the first flush writes even before any setter runs.
    /// </summary>
    static volatile bool _dirty = true;
    static System.Threading.Timer? _flushTimer;

    static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    public static void Init(string mode, AppSettings settings)
    {
        lock (Gate)
        {
            Current.mode = mode;
            Current.version = typeof(StatusRecorder).Assembly.GetName().Version?.ToString() ?? "";
            Current.registered = !string.IsNullOrWhiteSpace(settings.AuthToken);
            Current.device_id = settings.DeviceId ?? "";
        }
        _dirty = true;
        // Only the first Init creates the timer; later calls just refresh the fields. Setters used
        // before Init mark the state dirty, but nothing is written until the timer exists.
        if (_flushTimer == null)
        {
            _flushTimer = new System.Threading.Timer(_ => Flush(), null,
                TimeSpan.Zero, TimeSpan.FromSeconds(3));
        }
    }

    public static LauncherStatus Snapshot()
    {
        lock (Gate)
        {
            // The copy is built inside the lock so all fields come from one moment. Current and
            // its dirty flag are left unchanged.
            return new LauncherStatus
            {
                updated_at = Now(),
                mode = Current.mode,
                version = Current.version,
                registered = Current.registered,
                device_id = Current.device_id,
                server_last_ok_at = Current.server_last_ok_at,
                server_last_error_at = Current.server_last_error_at,
                server_last_error = Current.server_last_error,
                deploy_last_at = Current.deploy_last_at,
                deploy_last = Current.deploy_last,
                command_last_at = Current.command_last_at,
                command_last = Current.command_last,
                tray_last_error = Current.tray_last_error,
            };
        }
    }

    public static void SetRegistered(bool registered)
    {
        lock (Gate) Current.registered = registered;
        _dirty = true;
    }

    public static void ServerOk()
    {
        lock (Gate) Current.server_last_ok_at = Now();
        _dirty = true;
    }

    public static void ServerError(string message)
    {
        lock (Gate)
        {
            Current.server_last_error_at = Now();
            // Keeps at most the first 200 characters, so a 350-character message is stored as its
            // first 200.
            Current.server_last_error = message.Length > 200 ? message[..200] : message;
        }
        _dirty = true;
    }

    public static void Deploy(string message)
    {
        lock (Gate)
        {
            Current.deploy_last_at = Now();
            Current.deploy_last = message;
        }
        _dirty = true;
    }

    public static void Command(string message)
    {
        lock (Gate)
        {
            Current.command_last_at = Now();
            Current.command_last = message;
        }
        _dirty = true;
    }

    public static void TrayError(string message)
    {
        lock (Gate) Current.tray_last_error = $"{Now()} {message}";
        _dirty = true;
    }

    static void Flush()
    {
        // Checked without the lock so quiet ticks are skipped cheaply.
        if (!_dirty) return;
        // On any failure the flag is raised again, so the write is retried on the next 3-second
        // tick.
        try
        {
            string json;
            lock (Gate)
            {
                Current.updated_at = Now();
                json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
                // Cleared together with serialization under the lock, so a setter running after
                // this point marks dirty again and its change goes out next tick.
                _dirty = false;
            }
            Directory.CreateDirectory(LauncherStatus.Dir);
            AtomicFile.WriteAllText(LauncherStatus.FilePath, json);
        }
        catch { _dirty = true; }
    }
}
