using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace Signage_Player_WPF
{
    // VLC 2-view A/B player with an action-callback model.
    //
    // State machine:
    //   PlayThis(path) -> uses the paused preload if it matches, otherwise starts the
    //   clip on the inactive view and swaps once it is playing.
    //   PreloadNextIfVideo(nextPath) -> plays the next clip muted on the inactive view,
    //   then pauses it once it has advanced past its first frames.
    public class VlcAbPlayer
    {
        // EndGuard threshold: how many ms before the end we treat as the natural end.
        private const int EndGuardThresholdMs = 350;

        private readonly LibVLC _vlc;
        private readonly MediaPlayer _playerA;
        private readonly MediaPlayer _playerB;
        private readonly VideoView _viewA;
        private readonly VideoView _viewB;

        private Media? _mediaA;
        private Media? _mediaB;

        /// <summary>
        /// 0 means player A and view A are on screen; 1 means B.
        /// </summary>
        private int _active = 0;
        private readonly int _volume = 100;
        private Dispatcher _dispatcher;

        // Preload state:
        //   - PreloadNextIfVideo: a UI-thread tick (PreloadReadyTimer) waits until the
        //     player has advanced before declaring _preloadReady = true.
        //   - PlayThis cold path (first play or preload miss): a 150ms DispatcherTimer
        //     forces the swap if the new player has not reported Playing by then.
        private bool _preloadReady = false;
        /// <summary>
        /// -1 means no preload is pending or ready.
        /// </summary>
        private int _preloadIndex = -1;
        private string? _preloadPath;
        private DispatcherTimer _coldSwapTimer = new DispatcherTimer();
        private DispatcherTimer _preloadReadyTimer = new DispatcherTimer();
        private MediaPlayer? _coldSwapTargetPlayer = null;
        private int _coldSwapNewActive = 0;
        // Time at which PreloadNextIfVideo was issued; the ready-check tick uses it to
        // enforce the MinMs/MaxMs thresholds.
        private DateTime _preloadReadyStartUtc;
        private const int PreloadReadyMaxMs = 800;   // give up and accept early-ready
        private const int PreloadReadyMinMs = 250;
        private const int PreloadTimeAdvanceMs = 80;

        // Once the preload video is ready we Pause() it so its first frame stays held.
        // The swap path then SetPause(false)s the player when it becomes visible.
        private bool _preloadPausedAtFirstFrame;

        private bool _failureDispatched = false;
        private bool _expectPlaying = false;
        private DateTime _lastProgressUtc = DateTime.UtcNow;
        private DispatcherTimer _stallTimer = new DispatcherTimer();
        /// <summary>
        /// -1 means no Time reading has been taken since StartStallWatch.
        /// </summary>
        private long _lastObservedTimeMs = -1;
        private const int StallTimeoutMs = 10000;

        // Consecutive failure count; from the third failure on, the failure callback
        // is delayed with a growing back-off.
        private int _consecutiveFailures = 0;
        // PlayThis / StopBoth ごとに進める。遅らせた失敗通知が古い再生のものなら捨てる
        private int _playGeneration = 0;

        private DispatcherTimer _endGuardTimer = new DispatcherTimer();
        private bool _endedDispatched;
        private bool _inTransition;
        private Action<string> _onEnded = null!;
        private Action? _onFailed = null;

        public VlcAbPlayer(Dispatcher dispatcher, VideoView viewA, VideoView viewB)
        {
            _dispatcher = dispatcher;
            _viewA = viewA;
            _viewB = viewB;

            _preloadReadyTimer.Interval = TimeSpan.FromMilliseconds(50);
            _preloadReadyTimer.Tick += PreloadReadyTick;

            // Cold-swap timer: if the new player has not reported Playing within ~150ms,
            // the swap is performed anyway.
            _coldSwapTimer.Interval = TimeSpan.FromMilliseconds(150);
            _coldSwapTimer.Tick += ColdSwapTick;

            _endGuardTimer.Interval = TimeSpan.FromMilliseconds(50);
            _endGuardTimer.Tick += EndGuardTick;

            // --quiet keeps VLC's own log output down.
            _vlc = new LibVLC(
                "--no-video-title-show", "--quiet");
            _playerA = new MediaPlayer(_vlc);
            _playerB = new MediaPlayer(_vlc);

            viewA.MediaPlayer = _playerA;
            viewB.MediaPlayer = _playerB;

            // EndReached on the player's native thread -> marshal to UI thread here,
            // BEFORE invoking the action callback. Caller never sees a non-UI thread.
            _playerA.EndReached += (_, _) => OnEndReached(0);
            _playerB.EndReached += (_, _) => OnEndReached(1);

            // Encountered-error events get marshaled onto the UI thread and cause the
            // current playback to be abandoned and the failure callback invoked.
            _playerA.EncounteredError += (_, _) => OnEncounteredError(0);
            _playerB.EncounteredError += (_, _) => OnEncounteredError(1);

            _stallTimer.Interval = TimeSpan.FromSeconds(1);
            _stallTimer.Tick += StallTick;

            EnsureInitialVisibility();
        }

        // Initially A is shown and B is transparent.
        private void EnsureInitialVisibility()
        {
            _viewA.Visibility = Visibility.Visible;
            _viewA.Opacity = 1.0;
            _viewB.Visibility = Visibility.Visible;
            _viewB.Opacity = 0.0;
            _active = 0;
        }

        private void OnEndReached(int playerIndex)
        {
            _dispatcher.InvokeAsync(() => HandleEnded(playerIndex));
        }

        private void OnEncounteredError(int playerIndex)
        {
            _dispatcher.InvokeAsync(() => HandleError(playerIndex, "vlc_error"));
        }

        private void HandleError(int playerIndex, string reason)
        {
            MediaPlayer failingPlayer = playerIndex == 0 ? _playerA : _playerB;
            // A cold-swap target is not yet _active, so without this check its error would look
            // like a preload failure and be silently dropped.
            bool wasColdSwapTarget = _coldSwapTargetPlayer != null && ReferenceEquals(_coldSwapTargetPlayer, failingPlayer);
            // An error on the inactive player that is not the cold-swap target is a failed
            // preload. Clearing the preload state sends the next PlayThis down the cold path, and
            // no failure is counted or reported.
            if (!wasColdSwapTarget && playerIndex != _active)
            {
                PlayerLog.Warn("VLC_ERROR", $"preload failed player={playerIndex} path={_preloadPath} reason={reason}");
                _preloadReady = false;
                _preloadIndex = -1;
                _preloadPath = null;
                _preloadReadyTimer.Stop();
                return;
            }
            if (wasColdSwapTarget)
            {
                _coldSwapTimer.Stop();
                _coldSwapTargetPlayer = null;
            }
            DispatchFailure($"player={playerIndex} reason={reason}");
        }

        private void DispatchFailure(string detail)
        {
            // Ended and failed are mutually exclusive: at most one of the two callbacks fires per
            // PlayThis, until PlayThis clears both flags.
            if (_failureDispatched || _endedDispatched)
            {
                return;
            }
            _failureDispatched = true;
            _expectPlaying = false;
            _stallTimer.Stop();
            _endGuardTimer.Stop();
            _consecutiveFailures++;
            PlayerLog.Error("VLC_ERROR", $"{detail} consecutive={_consecutiveFailures}");
            Action? cb = _onFailed;
            if (cb == null) return;
            if (_consecutiveFailures >= 3)
            {
                int gen = _playGeneration;
                // Back-off starts at the third failure: 3 gives 1000 ms, 4 gives 2000 ms, and from
                // 32 on it holds at the 30000 ms cap. The generation is captured so a PlayThis or
                // StopBoth during the wait drops this callback. The continuation runs off the UI
                // thread, hence the dispatcher hop.
                Task.Delay(Math.Min(30000, 1000 * (_consecutiveFailures - 2))).ContinueWith(_ => _dispatcher.InvokeAsync(() => { if (gen == _playGeneration) cb(); }));
            }
            else
            {
                cb();
            }
        }

        private void StallTick(object? sender, EventArgs e)
        {
            if (!_expectPlaying || _failureDispatched || _endedDispatched || _inTransition)
            {
                return;
            }
            try
            {
                // During a cold swap _active still names the old player, so the player expected to
                // advance is the cold-swap target.
                MediaPlayer activePlayer = _coldSwapTargetPlayer ?? (_active == 0 ? _playerA : _playerB);
                long t = activePlayer.Time;
                if (t > _lastObservedTimeMs)
                {
                    // The first reading after StartStallWatch (last = -1) only sets a baseline.
                    // The failure count resets only on a real second advance past a positive time.
                    if (_lastObservedTimeMs >= 0 && t > 0)
                    {
                        _consecutiveFailures = 0;
                    }
                    _lastObservedTimeMs = t;
                    _lastProgressUtc = DateTime.UtcNow;
                    return;
                }
                VLCState state = activePlayer.State;
                // A paused player counts as progressing, so a held frame never trips the 10 s
                // stall check.
                if (state == VLCState.Paused)
                {
                    _lastProgressUtc = DateTime.UtcNow;
                    return;
                }
                // For example, if Time stays at 4200 for 10 s while not paused, this is treated as
                // an error on that player.
                if ((DateTime.UtcNow - _lastProgressUtc).TotalMilliseconds >= StallTimeoutMs)
                {
                    int stalledIndex = !ReferenceEquals(activePlayer, _playerA) ? 1 : 0;
                    HandleError(stalledIndex, $"stalled state={state} time={t}");
                }
            }
            catch { }
        }

        private void StartStallWatch()
        {
            // If PlayPath already failed synchronously, no stall watch is started for this play.
            if (_failureDispatched)
            {
                return;
            }
            _expectPlaying = true;
            _lastObservedTimeMs = -1;
            _lastProgressUtc = DateTime.UtcNow;
            // Stop then Start restarts the 1 s interval from now.
            _stallTimer.Stop();
            _stallTimer.Start();
        }

        private void EndGuardTick(object? sender, EventArgs e)
        {
            if (_endedDispatched) return;
            // The guard only acts when a matching preload is ready. Otherwise the end is left to
            // EndReached.
            if (!_preloadReady || _preloadIndex < 0 || string.IsNullOrEmpty(_preloadPath)) return;
            if (_inTransition) return;
            try
            {
                MediaPlayer p = _active == 0 ? _playerA : _playerB;
                long length = p.Length;
                long time = p.Time;
                // Length and Time are not positive until the media has been opened; those readings
                // are skipped.
                if (length <= 0 || time <= 0) return;
                long remain = length - time;
                // For example, length 10000 and time 9700 leave 300 ms, which is within 350, so
                // the end is reported early and the swap can happen before the last frame.
                if (remain <= EndGuardThresholdMs)
                {
                    PlayerLog.Info("VLC_END_GUARD", $"trigger remain_ms={remain} active={_active} preloadIndex={_preloadIndex}");
                    HandleEnded(_active);
                }
            }
            catch { }
        }

        private void HandleEnded(int endedPlayerIndex)
        {
            // EndReached from the inactive player, such as the preload or the player just swapped
            // out, is ignored.
            if (endedPlayerIndex != _active)
            {
                PlayerLog.Info("VLC_ENDED", $"ignore (ended={endedPlayerIndex} active={_active})");
                return;
            }
            if (_inTransition)
            {
                PlayerLog.Info("VLC_ENDED", "ignore (inTransition)");
                return;
            }
            if (_endedDispatched)
            {
                PlayerLog.Info("VLC_ENDED", "ignore (already dispatched)");
                return;
            }
            if (_failureDispatched)
            {
                PlayerLog.Info("VLC_ENDED", "ignore (failure already dispatched)");
                return;
            }
            // Held for the duration of the callback, so ticks and re-entrant end handling are
            // ignored even if onEnded calls PlayThis synchronously.
            _inTransition = true;
            try
            {
                _endedDispatched = true;
                _expectPlaying = false;
                _stallTimer.Stop();
                _consecutiveFailures = 0;
                PlayerLog.Info("VLC_ENDED", $"player={endedPlayerIndex}");
                _onEnded?.Invoke("ended");
            }
            finally
            {
                _inTransition = false;
            }
        }

        public void PlayThis(int index, string path, bool tryUsePreload, Action<string> onEnded, Action onFailed)
        {
            _onEnded = onEnded;
            _onFailed = onFailed;
            // Bumping the generation discards any failure callback still waiting in its back-off
            // delay.
            _playGeneration++;
            _endedDispatched = false;
            _failureDispatched = false;
            // Stopped so the guard cannot judge the new clip against the previous player's length
            // before the swap.
            _endGuardTimer.Stop();

            // The warm path is taken only when the ready preload matches both index and path.
            // Anything else restarts from the cold path.
            if (tryUsePreload && _preloadReady && _preloadIndex == index && _preloadPath == path)
            {
                // Warm path: preload decoder is ready with first frame displayed and paused.
                // Resume + opacity swap is a single synchronous transition.
                PerformSwap();
                _endGuardTimer.Start();
                StartStallWatch();
                return;
            }

            // Cold path: first clip OR preload miss. The new player starts muted on the
            // inactive view; the swap happens when it reports Playing or when the
            // 150ms cold-swap timer fires, whichever comes first.
            _preloadReady = false;
            _preloadIndex = -1;
            _preloadPath = null;
            _preloadPausedAtFirstFrame = false;
            _preloadReadyTimer.Stop();
            _coldSwapTimer.Stop();

            int currentActive = _active;
            int newActive = currentActive == 0 ? 1 : 0;
            VideoView newView = newActive == 0 ? _viewA : _viewB;
            VideoView oldView = currentActive == 0 ? _viewA : _viewB;
            MediaPlayer newPlayer = newActive == 0 ? _playerA : _playerB;
            MediaPlayer oldPlayer = currentActive == 0 ? _playerA : _playerB;

            _viewA.Visibility = Visibility.Visible;
            _viewB.Visibility = Visibility.Visible;
            newView.Opacity = 0.001;  // opacity-swap pattern — VideoView thinks it's visible
            oldView.Opacity = 1.0;
            // Kept muted until the swap so the old clip's audio is not doubled. PerformColdSwap
            // restores the volume.
            newPlayer.Volume = 0;
            PlayPath(newPlayer, path);
            _coldSwapTargetPlayer = newPlayer;
            _coldSwapNewActive = newActive;
            EventHandler<EventArgs>? coldFirstFrame = null;
            coldFirstFrame = (_, __) =>
            {
                // Unsubscribes itself so the swap runs only once per cold start. Playing is raised
                // on a VLC thread, hence the dispatcher hop.
                newPlayer.Playing -= coldFirstFrame;
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    // If the timer already swapped, or a later PlayThis set a new target, this
                    // event is stale.
                    if (!ReferenceEquals(_coldSwapTargetPlayer, newPlayer))
                    {
                        return;
                    }
                    _coldSwapTimer.Stop();
                    _coldSwapTargetPlayer = null;
                    PerformColdSwap(newActive, newView, oldView, newPlayer, oldPlayer);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            };
            newPlayer.Playing += coldFirstFrame;
            _coldSwapTimer.Stop();
            _coldSwapTimer.Start();

            _endGuardTimer.Start();
            StartStallWatch();
        }

        private void ColdSwapTick(object? sender, EventArgs e)
        {
            _coldSwapTimer.Stop();
            // Null means the Playing handler already performed the swap.
            if (_coldSwapTargetPlayer == null) return;

            int newActive = _coldSwapNewActive;
            VideoView newView = newActive == 0 ? _viewA : _viewB;
            // _active still holds the old index here, so both views are derived from the new
            // index.
            VideoView oldView = newActive == 0 ? _viewB : _viewA;
            MediaPlayer newPlayer = newActive == 0 ? _playerA : _playerB;
            MediaPlayer oldPlayer = newActive == 0 ? _playerB : _playerA;

            _coldSwapTargetPlayer = null;
            PerformColdSwap(newActive, newView, oldView, newPlayer, oldPlayer);
        }

        private void PerformColdSwap(int newActive, VideoView newView, VideoView oldView, MediaPlayer newPlayer, MediaPlayer oldPlayer)
        {
            // Visibility already = Visible from PlayThis. Just un-hide the opacity.
            newView.Opacity = 1.0;
            _active = newActive;
            newPlayer.Volume = _volume;

            // At Loaded priority, which ranks below Render, the old view is stopped and hidden
            // only after the new view's opacity change has been processed. This avoids a blank
            // frame.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                oldPlayer.Stop();
                oldView.Opacity = 0.0;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Warm-path swap onto a preloaded player.
        /// </summary>
        private void PerformSwap()
        {
            int currentActive = _active;
            int newActive = currentActive == 0 ? 1 : 0;
            VideoView newView = newActive == 0 ? _viewA : _viewB;
            VideoView oldView = currentActive == 0 ? _viewA : _viewB;
            MediaPlayer newPlayer = newActive == 0 ? _playerA : _playerB;
            MediaPlayer oldPlayer = currentActive == 0 ? _playerA : _playerB;

            LogSwapState("before", currentActive, newActive);

            newView.Visibility = Visibility.Visible;
            newView.Opacity = 1.0;
            _active = newActive;
            // The preload played muted; volume is restored only once it is visible.
            newPlayer.Volume = _volume;

            bool wasPausedAtFirstFrame = _preloadPausedAtFirstFrame;
            _preloadReady = false;
            _preloadIndex = -1;
            _preloadPath = null;
            _preloadPausedAtFirstFrame = false;
            // New active player needs its EndReached callback re-armed for the next preload.
            _endedDispatched = false;

            // Resumes only if the pause succeeded. If the preload pause failed, the player is
            // still running.
            if (wasPausedAtFirstFrame)
            {
                try { newPlayer.SetPause(false); } catch { }
            }

            _dispatcher.BeginInvoke(new Action(() =>
            {
                try { oldPlayer.Stop(); } catch { }
                oldView.Opacity = 0.0;
                LogSwapState("after", _active, newActive == 0 ? 1 : 0);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Logs both views' opacity and both players' state around a swap.
        private void LogSwapState(string phase, int activeIndex, int inactiveIndex)
        {
            try
            {
                string stateA = _playerA.State.ToString();
                string stateB = _playerB.State.ToString();
                PlayerLog.Info("VLC_SWAP", $"{phase} active={activeIndex} preload={inactiveIndex} A.Opacity={_viewA.Opacity} B.Opacity={_viewB.Opacity} A.State={stateA} B.State={stateB}");
            }
            catch (Exception e)
            {
                PlayerLog.Warn("VLC_SWAP", phase + " log failed: " + e.Message);
            }
        }

        public void PreloadNextIfVideo(int nextIndex, string nextPath)
        {
            // Always clear stale preload state first.
            _preloadReady = false;
            _preloadIndex = -1;
            _preloadPath = null;
            _preloadPausedAtFirstFrame = false;

            // Set after the reset. _preloadReady stays false until PreloadReadyTick accepts the
            // player.
            _preloadIndex = nextIndex;
            _preloadPath = nextPath;

            // Preload target = the currently-NON-active view. If A is playing clip N,
            // B is the preload.
            MediaPlayer preloadPlayer = _active == 0 ? _playerB : _playerA;
            VideoView preloadView = _active == 0 ? _viewB : _viewA;

            // Opacity-swap hide: the view stays Visible but nearly transparent.
            preloadView.Visibility = Visibility.Visible;
            preloadView.Opacity = 0.001;
            // Muted so the preload is silent until PerformSwap restores the volume.
            preloadPlayer.Volume = 0;

            PlayPath(preloadPlayer, nextPath);

            _preloadReadyStartUtc = DateTime.UtcNow;
            _preloadReadyTimer.Stop();
            _preloadReadyTimer.Start();
        }

        private void PreloadReadyTick(object? sender, EventArgs e)
        {
            MediaPlayer preloadPlayer = _active == 0 ? _playerB : _playerA;
            int elapsedMs = (int)(DateTime.UtcNow - _preloadReadyStartUtc).TotalMilliseconds;
            long playerTime = preloadPlayer.Time;

            // Wait until the player has actually advanced AND we've waited the minimum
            // window, OR the maximum window expired.
            bool playerAdvanced = playerTime > PreloadTimeAdvanceMs;
            bool pastMin = elapsedMs >= PreloadReadyMinMs;

            // For example, at 300 ms elapsed with time 120 the preload is ready. At 800 ms it is
            // accepted even if time is still 0.
            if ((playerAdvanced && pastMin) || elapsedMs >= PreloadReadyMaxMs)
            {
                _preloadReadyTimer.Stop();
                // Preload video holds its frame; the swap path resumes playback.
                if (!_preloadPausedAtFirstFrame)
                {
                    try
                    {
                        // Pausing after the player has advanced keeps a decoded frame on screen
                        // for the instant swap.
                        preloadPlayer.SetPause(true);
                        _preloadPausedAtFirstFrame = true;
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Warn("VLC_PRELOAD", "pause failed: " + ex.Message);
                    }
                }
                _preloadReady = true;
                PlayerLog.Info("VLC_PRELOAD", $"ready index={_preloadIndex} path={_preloadPath} elapsed={elapsedMs}ms time={playerTime}ms paused={_preloadPausedAtFirstFrame}");
            }
        }

        private void SetVisibilityOnlyOpacity()
        {
            _viewA.Visibility = Visibility.Visible;
            _viewB.Visibility = Visibility.Visible;
            _viewA.Opacity = (_active == 0) ? 1.0 : 0.0;
            _viewB.Opacity = (_active == 1) ? 1.0 : 0.0;
        }

        private void PlayPath(MediaPlayer player, string path)
        {
            try
            {
                // Each player owns exactly one Media. The previous one is disposed when it is
                // replaced here or in StopBoth.
                Media media = new Media(_vlc, path, FromType.FromPath);
                if (player == _playerA)
                {
                    try { _mediaA?.Dispose(); } catch { }
                    _mediaA = media;
                }
                else
                {
                    try { _mediaB?.Dispose(); } catch { }
                    _mediaB = media;
                }
                player.Play(media);
            }
            catch (Exception ex)
            {
                PlayerLog.Error("VLC_PLAY", ex.ToString());
                // 先読みの失敗は、再生中のクリップの失敗にしない
                if (_preloadPath != null && _preloadPath == path) HandleError(player == _playerA ? 0 : 1, "play_exception");
                else DispatchFailure("play_exception");
            }
        }

        public void StopBoth()
        {
            // Invalidates pending delayed failure callbacks from the stopped play.
            _playGeneration++;
            _expectPlaying = false;
            _stallTimer.Stop();
            _endGuardTimer.Stop();
            _preloadReadyTimer.Stop();
            _coldSwapTimer.Stop();
            _coldSwapTargetPlayer = null;
            _preloadReady = false;
            _preloadIndex = -1;
            _preloadPath = null;
            _endedDispatched = false;
            _playerA.Stop();
            _playerB.Stop();
            try { _mediaA?.Dispose(); } catch { }
            try { _mediaB?.Dispose(); } catch { }
            _mediaA = null;
            _mediaB = null;
            // Both views are hidden. The cold path of PlayThis sets them Visible again.
            _viewA.Visibility = Visibility.Collapsed;
            _viewB.Visibility = Visibility.Collapsed;
        }

        public void SetViewSize(double width, double height)
        {
            _viewA.Width = width;
            _viewA.Height = height;
            _viewB.Width = width;
            _viewB.Height = height;
        }
    }
}
