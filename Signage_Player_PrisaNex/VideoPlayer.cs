/*
 * Plays one video file through a MediaElement that is driven by hand, in two phases. Prepare sets
 * the source; when the media opens, it plays silently until the position moves or 300 ms pass,
 * then pauses and rewinds to zero and calls onPrepared. StartPrepared then restores the volume and
 * plays, while timers watch for a start that stalls for 2 seconds and for the end. The end comes
 * from MediaEnded, a poll against the natural duration, or a 2-hour cap, and only the first of
 * these reaches the end callback. Play chains both phases.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Signage_Player_WPF
{
    /// <summary>
    /// 動画再生の見た目と再生状態を担当する共通 UserControl。
    /// </summary>
    public class VideoSlotA : UserControl
    {
        /// <summary>
        /// Manual loaded and unloaded behaviour means nothing plays or stops unless this class
        /// calls Play, Pause or Stop.
        /// </summary>
        private readonly MediaElement _media;
        // 再生開始監視: 2秒でPositionが0のまま=失敗
        private readonly DispatcherTimer _startTimeoutTimer;
        /// <summary>
        /// Polls every 100 ms and stops both start timers as soon as the position is above zero, so
        /// the 2-second timeout only reports failure for a start that really stalled.
        /// </summary>
        private readonly DispatcherTimer _startWatchTimer;
        // 終了検出・フォールバック用
        private readonly DispatcherTimer _endFallbackTimer;
        /// <summary>
        /// Only used when the natural duration is missing or outside the valid range, so such a
        /// clip still ends after 2 hours.
        /// </summary>
        private readonly DispatcherTimer _maxDurationTimer;
        // 定数
        private const int StartTimeoutMs = 2000;
        private const int StartWatchIntervalMs = 100;
        private const int EndFallbackIntervalMs = 500;
        private const int EndFallbackMarginMs = 200;
        private const int MaxDurationHours = 2;
        // コールバック
        private Action<string> _onEnded;
        private Action _onFailed;
        private Action _onPrepared;
        /// <summary>
        /// Set by the first end report and cleared only by Prepare and StartPrepared, so the end
        /// callback runs at most once per playback.
        /// </summary>
        private bool _hasEndedFired;
        // prepare/start
        private bool _prepareOnly;
        /// <summary>
        /// Becomes true only after the preroll pauses and rewinds; StartPrepared refuses to play
        /// without it.
        /// </summary>
        private bool _isPrepared;
        private Uri _preparedUri;
        private DispatcherTimer _prerollTimer;
        private DateTime _prerollStartUtc;
        private const int PrerollMaxMs = 300;
        // 自然再生時間（null判定用）
        private TimeSpan _naturalDuration;

        /// <summary>現在の再生位置を返します</summary>
        public TimeSpan CurrentPosition => _media.Position;

        /// <summary>
        /// サウンドを抑制（音量0）またはスピーカーに出す（音量復帰）。
        /// </summary>
        public void SetSilent(bool silent)
        {
            if (silent)
            {
                // Silence is made with volume 0 rather than IsMuted, and the current volume is
                // saved first. Calling this twice with true saves 0, so the restore branch falls
                // back to 1.0.
                _savedVolume = _media.Volume;
                _media.IsMuted = false;
                _media.Volume = 0;
            }
            else
            {
                _media.IsMuted = false;
                _media.Volume = _savedVolume > 0 ? _savedVolume : 1.0;
            }
        }

        /// <summary>
        /// Starts at full volume, and Stop and MediaFailed reset it to 1.0.
        /// </summary>
        private double _savedVolume = 1.0;

        public VideoSlotA()
        {
            _media = new MediaElement
            {
                Stretch = Stretch.Uniform,
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                IsMuted = false
            };
            Content = _media;

            // 開始タイムアウトタイマー（2秒）
            _startTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(StartTimeoutMs) };
            // 開始検知ポーリングタイマー（100ms）
            _startWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(StartWatchIntervalMs) };
            // 末尾判定タイマー（500ms）
            _endFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(EndFallbackIntervalMs) };
            // 最大再生時間タイマー（2時間）
            _maxDurationTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(MaxDurationHours) };

            // MediaEnded（自然に末尾まで再生された場合）
            _media.MediaEnded += (_, _) =>
            {
                PlayerLog.Info("MEDIA_ENDED", "");
                OnMediaEnded("ended");
            };

            // MediaFailed
            _media.MediaFailed += (_, e) =>
            {
                // A failure in any phase clears the preparation state, restores full volume and
                // stops every timer before the current failure callback runs.
                _prerollTimer?.Stop();
                _isPrepared = false;
                _preparedUri = null;
                _media.IsMuted = false;
                _media.Volume = 1;
                _savedVolume = 1.0;
                StopAllTimers();
                LogMediaFailed(e);
                _onFailed?.Invoke();
            };

            // MediaOpened
            _media.MediaOpened += (_, _) =>
            {
                LogMediaOpened();

                // In prepare mode the open triggers a silent preroll. The flag is cleared first,
                // so a later open takes the normal playback path.
                if (_prepareOnly)
                {
                    _prepareOnly = false;
                    try
                    {
                        _isPrepared = false;
                        _preparedUri = _media.Source;

                        SetSilent(true);
                        _media.Play();
                        _prerollStartUtc = DateTime.UtcNow;
                        // The timer is created once and reused, with a 50 ms tick. Removing the
                        // handler before adding it keeps one subscription however many times
                        // Prepare runs.
                        _prerollTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                        _prerollTimer.Stop();
                        _prerollTimer.Tick -= PrerollTick;
                        _prerollTimer.Tick += PrerollTick;
                        _prerollTimer.Start();
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("VIDEO_SLOT_A", ex.ToString());
                        _onFailed?.Invoke();
                    }
                    return;
                }

                // 末尾判定・フォールバック設定
                SetupEndFallbackOrMaxTimeout();

                // Playback is queued at Render priority to run after this handler returns. Any
                // exception there is logged and reported through _onFailed, because it cannot
                // reach the handler.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    try
                    {
                        SetSilent(false);
                        _media.Play();
                        _startTimeoutTimer.Start();
                        _startWatchTimer.Start();
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Error("VIDEO_SLOT_A", ex.ToString());
                        _onFailed?.Invoke();
                    }
                });
            };

            // 開始タイムアウト(2秒でPositionが進まない)
            _startTimeoutTimer.Tick += (_, _) =>
            {
                _startTimeoutTimer.Stop();
                _startWatchTimer.Stop();
                // The position is checked again on timeout, so a clip that started between the
                // last poll and this tick is not reported as failed.
                if (_media.Position.TotalSeconds <= 0)
                {
                    PlayerLog.Error("VIDEO_SLOT_A", "再生開始タイムアウト(2秒でPositionが進まなかった)");
                    _onFailed?.Invoke();
                }
            };

            // 開始検知ポーリング(100ms)
            _startWatchTimer.Tick += (_, _) =>
            {
                if (_media.Position.TotalSeconds > 0)
                {
                    _startTimeoutTimer.Stop();
                    _startWatchTimer.Stop();
                }
            };

            // 末尾判定(500msポーリング: 残りが200ms以内で終了とみなす)
            _endFallbackTimer.Tick += (_, _) =>
            {
                if (_hasEndedFired) return;
                // With a 30-second duration, playback counts as ended once the position reaches
                // 29.8 s. This covers clips whose MediaEnded does not arrive.
                if (_media.NaturalDuration.HasTimeSpan && 
                    _media.Position >= _naturalDuration - TimeSpan.FromMilliseconds(EndFallbackMarginMs))
                {
                    _endFallbackTimer.Stop();
                    _maxDurationTimer.Stop();
                    OnMediaEnded("ended");
                }
            };

            // 最大再生時間タイムアウト(2時間)
            _maxDurationTimer.Tick += (_, _) =>
            {
                if (_hasEndedFired) return;
                _maxDurationTimer.Stop();
                _endFallbackTimer.Stop();
                PlayerLog.Warn("VIDEO_SLOT_A", "最大再生時間に達したため終了判定");
                OnMediaEnded("maxDuration");
            };
        }

        private void PrerollTick(object sender, EventArgs e)
        {
            var elapsedMs = (int)(DateTime.UtcNow - _prerollStartUtc).TotalMilliseconds;
            var posMs = _media.Position.TotalMilliseconds;
            // The preroll ends when a frame has advanced the position or after about 300 ms (six
            // 50 ms ticks), whichever comes first. A clip that never moves is still marked
            // prepared, and the start timeout in StartPrepared catches it later.
            if (posMs > 0 || elapsedMs >= PrerollMaxMs)
            {
                _prerollTimer?.Stop();
                try
                {
                    _media.Pause();
                    // Rewinding to zero means the real playback starts from the first frame even
                    // though the preroll already played a little. The volume stays at 0 until
                    // StartPrepared.
                    _media.Position = TimeSpan.Zero;
                    _isPrepared = true;
                    _onPrepared?.Invoke();
                }
                catch (Exception ex)
                {
                    PlayerLog.Error("VIDEO_SLOT_A", ex.ToString());
                    _onFailed?.Invoke();
                }
            }
        }

        /// <summary>動画を読み込んで再生準備を完了させる(再生はまだ開始しない)</summary>
        public void Prepare(string path, Action onPrepared, Action onFailed)
        {
            _onPrepared = onPrepared;
            _onFailed = onFailed;
            // The end callback is cleared and all timers stopped, so an end event from the
            // previous clip during preparation notifies nobody.
            _onEnded = null;
            _hasEndedFired = false;
            _prepareOnly = true;
            _isPrepared = false;
            _preparedUri = null;
            StopAllTimers();

            try
            {
                // Relative paths resolve against the current directory. A bad path throws here and
                // is reported synchronously through onFailed.
                var uri = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                _media.Stop();
                // Clearing the source before setting it means the same path prepared twice still
                // counts as a change of Source.
                _media.Source = null;
                _media.Source = uri;
            }
            catch (Exception ex)
            {
                PlayerLog.Error("VIDEO_SLOT_A", ex.ToString());
                _onFailed?.Invoke();
            }
        }

        /// <summary>準備済みの動画の再生を開始する</summary>
        public void StartPrepared(Action<string> onEnded, Action onFailed)
        {
            _onEnded = onEnded;
            _onFailed = onFailed;
            _hasEndedFired = false;

            // Calling this before the preroll finishes fails right away through the new onFailed,
            // without touching the media.
            if (!_isPrepared)
            {
                PlayerLog.Error("VIDEO_SLOT_A", "StartPrepared called but not prepared");
                _onFailed?.Invoke();
                return;
            }
            // Restores the volume saved when the preroll silenced the clip, then restarts the end
            // and start watchdogs for this run.
            SetSilent(false);
            StopAllTimers();
            SetupEndFallbackOrMaxTimeout();
            _media.Play();
            _startTimeoutTimer.Start();
            _startWatchTimer.Start();
        }

        /// <summary>従来互換。内部で Prepare + StartPrepared を使用する。</summary>
        public void Play(string path, Action<string> onEnded, Action onFailed)
        {
            // onFailed covers both the preparation and playback phases. onEnded is only attached
            // once preparation succeeds.
            Prepare(path, () => StartPrepared(onEnded, onFailed), onFailed);
        }

        /// <summary>再生を中止する</summary>
        public void Stop()
        {
            // Resets the same state as a media failure and unloads the source, but calls no
            // callback.
            _prerollTimer?.Stop();
            _isPrepared = false;
            _preparedUri = null;
            _media.IsMuted = false;
            _media.Volume = 1;
            _savedVolume = 1.0;
            StopAllTimers();
            _media.Stop();
            _media.Source = null;
        }

        /// <summary>動画終了を通知（重複防止）</summary>
        private void OnMediaEnded(string reason)
        {
            // MediaEnded, the end poll and the max-duration timer can all fire for one clip, so
            // the flag lets only the first reason through.
            if (_hasEndedFired) return;
            _hasEndedFired = true;
            StopAllTimers();
            _onEnded?.Invoke(reason);
        }

        private void StopAllTimers()
        {
            _startTimeoutTimer.Stop();
            _startWatchTimer.Stop();
            _endFallbackTimer.Stop();
            _maxDurationTimer.Stop();
        }

        /// <summary>末尾判定・最大時間タイマーを設定</summary>
        private void SetupEndFallbackOrMaxTimeout()
        {
            // NaturalDurationが取得できた場合はフォールバック有効化
            if (_media.NaturalDuration.HasTimeSpan)
            {
                _naturalDuration = _media.NaturalDuration.TimeSpan;
                // Both bounds are exclusive: a 0.5-second or exactly 2-hour clip falls through to
                // the 2-hour cap, while a 90-second clip uses the end poll.
                if (_naturalDuration > MinValidDuration && _naturalDuration < MaxValidDuration)
                {
                    _endFallbackTimer.Start();
                    return;
                }
            }
            // NaturalDuration取得不可/異常値の場合は最大再生時間監視に落とす
            _maxDurationTimer.Stop();
            // Setting the interval again and then stopping and starting the timer restarts the
            // full 2-hour count from this call.
            _maxDurationTimer.Interval = TimeSpan.FromHours(MaxDurationHours);
            _maxDurationTimer.Start();
        }

        private void LogMediaOpened()
        {
            var dur = _media.NaturalDuration.HasTimeSpan
                ? _media.NaturalDuration.TimeSpan.ToString()
                : "Unknown";
            PlayerLog.Info("MEDIA_OPENED", $"naturalDuration={dur}");
        }

        private static void LogMediaFailed(ExceptionRoutedEventArgs e)
        {
            var ex = e.ErrorException;
            var uri = (e.OriginalSource as MediaElement)?.Source?.ToString() ?? "";
            // The HRESULT is written as 8-digit hex when an exception exists, and is empty
            // otherwise. A missing message logs as "null".
            var hr = ex != null ? $"0x{ex.HResult:X8}" : "";
            var msg = ex?.Message ?? "null";
            PlayerLog.Error("MEDIA_FAILED", $"uri={uri} hresult={hr} message={msg}");
        }

        /// <summary>
        /// These bounds decide between the end poll and the max-duration cap in
        /// SetupEndFallbackOrMaxTimeout.
        /// </summary>
        private static readonly TimeSpan MinValidDuration = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan MaxValidDuration = TimeSpan.FromHours(MaxDurationHours);
    }
}
