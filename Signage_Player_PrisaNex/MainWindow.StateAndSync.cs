/*
 * Keeps on-disk state for the player (a throttled mode/state file, a heartbeat file and the
 * last_heartbeat key in the JSON config), tears down every per-page resource, and keeps two videos
 * in step. SendHeartbeat writes the device credentials and then forces WritePlayerState past its
 * throttle. StopAndClearPage stops timers before disposing players and removing canvas elements,
 * and clears _activeHtmlCfg. The WebView callbacks compare a page generation number so that events
 * from an earlier page are ignored. Two-video playback is started together by
 * StartTwoVideosSimultaneously and then corrected by VideoSyncTick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Signage_Player_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes the mode, a round-trip UTC timestamp and the process id as JSON. Unless force is
        /// set, a write is skipped when the mode is unchanged and under 20 s has passed: with the
        /// same mode, a call 12 s after the last write returns early and one at 20 s writes.
        /// </summary>
        private void WritePlayerState(bool force)
        {
            try
            {
                string mode = CurrentPlayerMode();
                DateTime now = DateTime.UtcNow;
                if (!force && mode == _lastWrittenPlayerMode && (now - _lastPlayerStateWriteUtc) < TimeSpan.FromSeconds(20))
                    return;

                string json = JsonSerializer.Serialize(new Dictionary<string, object> { ["mode"] = mode, ["updated_at_utc"] = now.ToString("o"), ["pid"] = Environment.ProcessId });
                // The JSON goes to a .tmp sibling that is then moved over the target, so the file
                // at PlayerStatePath is replaced in one step rather than written piecemeal.
                string tmpPath = PlayerStatePath + ".tmp";
                File.WriteAllText(tmpPath, json);
                File.Move(tmpPath, PlayerStatePath, overwrite: true);
                // Throttle fields change only after the move succeeds, so a failed write is
                // retried on the next call.
                _lastWrittenPlayerMode = mode;
                _lastPlayerStateWriteUtc = now;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the caller keeps running.
                PlayerLog.Warn("PLAYER_STATE", ex.Message);
            }
        }

        private void SendHeartbeat()
        {
            try
            {
                var cfg = _settingsWatcher.Current;
                if (cfg == null) return;
                // Nothing is written without current settings and a non-blank DeviceId and
                // AuthToken.
                if (string.IsNullOrWhiteSpace(cfg.DeviceId) || string.IsNullOrWhiteSpace(cfg.AuthToken)) return;

                string json = $"{{\"device_id\":\"{EscapeJson(cfg.DeviceId)}\",\"auth_token\":\"{EscapeJson(cfg.AuthToken)}\"}}";
                // Creates the folder first so the write does not fail where it does not yet exist.
                Directory.CreateDirectory(Path.GetDirectoryName(HeartbeatPath));
                File.WriteAllText(HeartbeatPath, json);
                // Forced so each heartbeat also refreshes the state file's timestamp, whatever the
                // 20 s throttle says.
                WritePlayerState(force: true);
            }
            catch (Exception ex)
            {
                PlayerLog.Warn("HEARTBEAT", ex.Message);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: a"b becomes a\"b.
        /// </summary>
        private static string EscapeJson(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Copies each top-level property as it stands except last_heartbeat, which gets value; if
        /// the key is absent it is appended at the end. A missing file means no change, and any
        /// error (including a root that is not an object) is swallowed.
        /// </summary>
        private static void UpdateLastHeartbeatInAppsettings(string value)
        {
            try
            {
                if (!File.Exists(ConfigPath)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath));
                using var stream = new MemoryStream();
                // The writer is disposed at the end of this block, flushing it before
                // stream.ToArray reads the bytes.
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    var root = doc.RootElement;
                    bool found = false;
                    foreach (var prop in root.EnumerateObject())
                    {
                        if (prop.NameEquals("last_heartbeat"))
                        {
                            writer.WriteString("last_heartbeat", value);
                            found = true;
                        }
                        else
                        {
                            prop.WriteTo(writer);
                        }
                    }
                    if (!found)
                    {
                        writer.WriteString("last_heartbeat", value);
                    }
                    writer.WriteEndObject();
                }
                File.WriteAllBytes(ConfigPath, stream.ToArray());
            }
            catch { }
        }

        // ====================================================
        // Rendering Controls
        // ====================================================
        private void StopAndClearPage()
        {
            // Timers stop first so no tick starts new work while the page's resources are being
            // disposed.
            _pageTimer.Stop();
            _videoSyncTimer.Stop();
            // Cancelling signals widget work tied to this page before the source is disposed;
            // nulling it makes a repeated call skip both steps.
            try { _pageWidgetCts?.Cancel(); } catch { }
            try { _pageWidgetCts?.Dispose(); } catch { }
            _pageWidgetCts = null;

            // Each item gets its own try so one failure does not stop the rest of the cleanup;
            // every list is cleared so the next page starts empty.
            foreach (var t in _pageWidgetTimers)
                try { t.Stop(); } catch { }
            _pageWidgetTimers.Clear();

            foreach (var t in _pageImageTimers)
                try { t.Stop(); } catch { }
            _pageImageTimers.Clear();

            foreach (var t in _pageFramePlaylistTimers)
                try { t.Stop(); } catch { }
            _pageFramePlaylistTimers.Clear();

            foreach (var m in _pageFramePlaylistMedias)
                try { m.Dispose(); } catch { }
            _pageFramePlaylistMedias.Clear();

            foreach (var p in _pageFramePlaylistPlayers)
            {
                try { p.Stop(); } catch { }
                try { p.Dispose(); } catch { }
            }
            _pageFramePlaylistPlayers.Clear();

            foreach (var m in _pageMedias)
                try { m.Dispose(); } catch { }
            _pageMedias.Clear();

            foreach (var p in _pagePlayers)
            {
                try { p.Stop(); } catch { }
                try { p.Dispose(); } catch { }
            }
            _pagePlayers.Clear();

            _htmlMaxTimer.Stop();
            // With no active HTML config, OnHtmlInteraction and OnHtmlEnded return at once.
            _activeHtmlCfg = null;

            foreach (var h in _pageHtmlHosts)
            {
                try { h.Dispose(); } catch { }
            }
            _pageHtmlHosts.Clear();

            // Only elements tracked in _pageElements are removed; other children of PageCanvas
            // stay.
            foreach (var e in _pageElements)
                PageCanvas.Children.Remove(e);
            _pageElements.Clear();
        }

        // ====================================================
        // WebView2 Control Callbacks
        // ====================================================
        private void OnHtmlInteraction(int pageGen)
        {
            // A pageGen different from _pageGeneration marks a callback from an earlier page,
            // which is ignored.
            if (pageGen != _pageGeneration || _activeHtmlCfg == null) return;
            // In attract mode each interaction restarts the page timer, so with IdleTimeoutSec 30
            // the page advances only after 30 s without interaction.
            if (_activeHtmlCfg.Mode == "attract")
            {
                _pageTimer.Stop();
                _pageTimer.Interval = TimeSpan.FromSeconds(_activeHtmlCfg.IdleTimeoutSec);
                _pageTimer.Start();
            }
        }

        private void OnHtmlEnded(int pageGen)
        {
            // Only until_end pages advance when the HTML content reports its end.
            if (pageGen != _pageGeneration || _activeHtmlCfg == null ||
                _activeHtmlCfg.Mode != "until_end") return;
            _pageTimer.Stop();
            ShowNextPage();
        }

        // ====================================================
        // Multi-video sync — compares player[0] and player[1]
        // ====================================================
        private void VideoSyncTick()
        {
            // The timer stops itself once playback ends or fewer than two players remain.
            if (!_isPlaying || _pagePlayers == null || _pagePlayers.Count < 2)
            {
                _videoSyncTimer.Stop();
                return;
            }
            try
            {
                var t0 = _pagePlayers[0].Time;
                var t1 = _pagePlayers[1].Time;
                // A time of zero or less is taken as not yet playing, so no correction is made.
                if (t0 <= 0 || t1 <= 0) return;
                long drift = t0 - t1;
                long absDrift = drift >= 0 ? drift : -drift;
                // 既定 150ms
                const long THRESHOLD_MS = 150L;
                // Drift under 150 ms is tolerated. With t0 = 10200 and t1 = 10000 the drift is
                // 200, so player 1 is set to 10200.
                if (absDrift < THRESHOLD_MS) return;
                // 遅れている側を進んでいる側の時刻に合わせる。
                if (drift > 0)
                    _pagePlayers[1].Time = t0;
                else
                    _pagePlayers[0].Time = t1;
            }
            catch { }
        }

        // ====================================================
        // 2-way video simultaneous start
        // Views that are already Loaded are started immediately;
        // handlers are attached only to views that are not Loaded yet.
        // ====================================================
        private void StartTwoVideosSimultaneously(VideoView view1, MediaPlayer player1, VideoView view2, MediaPlayer player2)
        {
            // The flags record which players have had Play called; tryStart rewinds player1 to 0
            // only once both are set and _isPlaying holds.
            bool firedV1 = false, firedV2 = false;

            Action tryStart = () =>
            {
                if (firedV1 && firedV2 && _isPlaying)
                    player1.Time = 0;
            };

            RoutedEventHandler h1 = null, h2 = null;

            bool loaded1 = view1.IsLoaded;
            bool loaded2 = view2.IsLoaded;

            // Both views are already loaded, so both players start at once without handlers.
            if (loaded1 && loaded2)
            {
                // Both already loaded — fire in order without handlers
                try { player1.Play(); } catch { }
                firedV1 = true;
                try { player2.Play(); } catch { }
                firedV2 = true;
                if (firedV1 && firedV2 && _isPlaying)
                    player1.Time = 0;
                return;
            }

            // h1 and h2 are declared null first so each lambda can unsubscribe itself; the flag
            // stops a second Play call.
            h1 = (s, e) =>
            {
                if (!firedV1) { firedV1 = true; try { player1.Play(); } catch { } tryStart(); }
                view1.Loaded -= h1;
            };
            h2 = (s, e) =>
            {
                if (!firedV2) { firedV2 = true; try { player2.Play(); } catch { } tryStart(); }
                view2.Loaded -= h2;
            };

            // Handlers are attached only to views not yet loaded.
            if (!loaded1) view1.Loaded += h1;
            if (!loaded2) view2.Loaded += h2;

            // Fire already-loaded views immediately, handlers cover the rest
            if (loaded1 && !firedV1) { firedV1 = true; try { player1.Play(); } catch { } }
            if (loaded2 && !firedV2) { firedV2 = true; try { player2.Play(); } catch { } }
            tryStart();
        }
    }
}
