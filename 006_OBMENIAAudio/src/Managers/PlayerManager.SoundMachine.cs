/*
 * Runs the SoundMachine side of the player manager: it loads tracks, reports how far each got,
 * retries after failures, moves players in and out of standby and mirrors session state changes.
 * Each load or retry belongs to an operation, a CancellationTokenSource stored in the player's
 * state. Starting a new operation cancels the old one, so any load or wait still holding the old
 * token finds itself stale. All player and state changes happen under _lock, and the state-change
 * events are mostly published after the lock is released. Retries and stops triggered by the
 * session run on the thread pool and recheck the operation before they act.
 */
#pragma warning disable CA1822
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Core.Utils;
using ManagedBass;
using ManagedBass.Mix;
using ManagedBass.Wasapi;
using Microsoft.Extensions.Logging;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager
{
    private sealed record VolumeLogEntry(System.Threading.Timer Timer, float Volume, bool IsMuted, string PlayerName);

    /// <summary>
    /// Groups a WASAPI capture's device index and callback with the subscribers fed from it, plus a
    /// lock object of its own, separate from _lock.
    /// </summary>
    private sealed class SharedWasapiCapture
    {
        public int DeviceIndex { get; set; }
        public WasapiProcedure? Callback { get; set; }
        public List<WasapiSubscriber> Subscribers { get; } = [];
        public object Lock { get; } = new();
    }

    /// <summary>
    /// Ties a player to a push stream handle and to either one device channel or all of the
    /// device's channels.
    /// </summary>
    private class WasapiSubscriber
    {
        public Guid PlayerId;
        public int PushStreamHandle;
        public int ChannelIndex;
        public bool CaptureAllChannels;
        public int TotalDeviceChannels;
    }

    private sealed partial class PlayerState
    {
        /// <summary>
        /// Zero means no stream is loaded; the audibility and discard checks below rely on this.
        /// </summary>
        public int StreamHandle { get; set; }
    }

    private static readonly TimeSpan SoundMachineRetryFirstDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// An empty set, so the route restore after a load is skipped.
    /// </summary>
    private static readonly IReadOnlySet<Guid> NoSavedRoutes = new HashSet<Guid>();
    private static readonly TimeSpan SoundMachineRetryMaxDelay = TimeSpan.FromSeconds(300);

    /// <summary>
    /// Returns true only when the track is loaded for the current operation, and starts it when
    /// start is set. Returns false, or throws, when a stop or a newer operation intervened or the
    /// load failed. In every such case the track is reported as unplayed once.
    /// </summary>
    private async Task<bool> LoadSoundMachineTrackAsync(
        Guid id,
        Player player,
        SoundMachineTrack track,
        CancellationTokenSource op,
        IReadOnlySet<Guid> savedRoutes,
        bool start,
        CancellationToken cancellationToken)
    {
        // These outcomes are decided under the lock and acted on after it, so events and matrix
        // calls are not made while holding _lock.
        bool stale;
        bool resumeMuted;
        PlaybackState? publishFrom;
        lock (_lock)
        {
            // Checked before loading so a stop or newer operation skips the download entirely.
            if (!IsSoundMachineOperationCurrentLocked(id, op))
            {
                ReportUnplayedSoundMachineTrackLocked(id, track);
                return false;
            }
        }

        try
        {
            // Read once so the null check and the call use the same delegate.
            var load = SoundMachineTrackLoadOverride;
            if (load is not null)
            {
                await load(id, track, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await LoadAsyncCore(id, track.Url, cancellationToken: cancellationToken,
                    soundMachineTrack: track).ConfigureAwait(false);
            }

            // A load that found the player unrouted gets its saved routes back.
            if (savedRoutes is { Count: > 0 }
                && (await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken).ConfigureAwait(false)).Count == 0)
                await _matrixRouter.RouteAsync(id, savedRoutes, true, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The target was never loaded: it earns no heard-history credit.
            lock (_lock)
                ReportUnplayedSoundMachineTrackLocked(id, track);
            // Rethrows the original exception so the caller's retry logic sees the real failure.
            throw;
        }

        // A stop that landed during the load discards the loaded track.
        resumeMuted = false;
        publishFrom = null;
        lock (_lock)
        {
            // Rechecked because the operation may have been cancelled or replaced during the
            // awaits above.
            stale = !IsSoundMachineOperationCurrentLocked(id, op);
            if (stale)
            {
                // True only when the discarded track still owned a loaded stream that was
                // unloaded.
                resumeMuted = DiscardSoundMachineTrackLocked(id, track);
            }
            else if (!start && player.State == PlaybackState.Stopped
                     && _playerStates.TryGetValue(id, out var discardState) && discardState.SoundMachineSkipFromPaused
                     && ReferenceEquals(discardState.SoundMachineTrack, track))
            {
                // Skip from a paused player: the new track is loaded and shown as paused.
                discardState.SoundMachineSkipFromPaused = false;
                // Holds Stopped, so the event reports the move from Stopped to Paused.
                publishFrom = player.State;
                player.State = PlaybackState.Paused;
            }
        }
        if (publishFrom is { } from)
        {
            // Consumers see Paused straight away; the matrix keeps the player muted.
            PublishStateChangeEvent(id, player.Name, from, PlaybackState.Paused);
            // The pause is only applied when the router is the concrete MatrixRouter.
            if (_matrixRouter is MatrixRouter mr) mr.PausePlayer(id);
        }
        if (stale)
        {
            _logger.LogInformation("Player '{Name}' ({Id}) SoundMachine track loaded after a stop; not starting it", player.Name, id);
            // The discarded track had been attached: keep the player muted at the matrix.
            if (resumeMuted && _matrixRouter is MatrixRouter mr) mr.PausePlayer(id);
            return false;
        }

        // A load without start still returns true, leaving the stream loaded but not running.
        if (start)
            ResumeLoadedStream(id, player);
        return true;
    }

    /// <summary>
    /// Unloads the track only if it is still the player's current track with a stream; otherwise it
    /// just reports the track unplayed. Returns true when a stream was unloaded, which the caller
    /// treats as needing a matrix mute. The Stopped event is published while the lock is held.
    /// </summary>
    private bool DiscardSoundMachineTrackLocked(Guid id, SoundMachineTrack track)
    {
        if (!_playerStates.TryGetValue(id, out var state) || !_players.TryGetValue(id, out var player))
            return false;
        if (!ReferenceEquals(state.SoundMachineTrack, track) || state.StreamHandle == 0)
        {
            ReportUnplayedSoundMachineTrackLocked(id, track);
            return false;
        }

        CleanupCrossfadeLocked(id, state);
        UnloadStreamLocked(id, state);

        ClearTrackTitle(player);
        if (player.State != PlaybackState.Stopped)
        {
            var from = player.State;
            player.State = PlaybackState.Stopped;
            player.Position = Duration.Zero;
            PublishStateChangeEvent(id, player.Name, from, PlaybackState.Stopped);
        }
        return true;
    }

    /// <summary>
    /// Hands off the current track's progress and clears it. Recording it as last reported stops
    /// ReportUnplayedSoundMachineTrackLocked from reporting the same track again as zero.
    /// </summary>
    private void ReportSoundMachineProgressLocked(Guid id, PlayerState state)
    {
        var track = state.SoundMachineTrack;
        if (track is null)
            return;

        state.SoundMachineTrack = null;
        state.LastReportedSoundMachineTrack = track;
        double seconds = 0.0;
        if (state.StreamHandle != 0)
        {
            // A negative position is treated as no progress and leaves seconds at 0.
            long bytes = Bass.ChannelGetPosition(state.StreamHandle);
            if (bytes >= 0)
                seconds = Bass.ChannelBytes2Seconds(state.StreamHandle, bytes);
        }
        // For example, 30 seconds into a 120-second track passes 30 and 120 to
        // SoundMachineProgress.Percent.
        _soundMachine?.ReportProgress(id, track, SoundMachineProgress.Percent(seconds, state.Duration.TotalSeconds));
    }

    /// <summary>
    /// Reports a SoundMachine track that never played, at most once per track: nothing is
    /// reported for the track currently loaded or for the one reported last.
    /// </summary>
    private void ReportUnplayedSoundMachineTrackLocked(Guid id, SoundMachineTrack track)
    {
        // Without a player state there is nothing to deduplicate against, so the zero report goes
        // out regardless.
        if (_playerStates.TryGetValue(id, out var state))
        {
            if (ReferenceEquals(state.SoundMachineTrack, track)
                || ReferenceEquals(state.LastReportedSoundMachineTrack, track))
                return;
            // Marks the track so a second call for the same instance returns early.
            state.LastReportedSoundMachineTrack = track;
        }
        _soundMachine?.ReportProgress(id, track, 0);
    }

    /// <summary>
    /// Strips the query and fragment, where access tokens may ride, from a URL.
    /// </summary>
    internal static string RedactUrlQuery(string url)
    {
        // For example, "a/b.mp3?t=1#x" becomes "a/b.mp3", and "a#b?c" is cut at '#'. A URL with
        // neither mark is returned unchanged.
        int cut = url.IndexOfAny(['?', '#']);
        return cut < 0 ? url : url[..cut];
    }

    /// <summary>
    /// Fills the player's now-playing metadata from a SoundMachine track; a message shows
    /// its title as the track and no artist.
    /// </summary>
    internal static void ApplySoundMachineMetadata(Player player, SoundMachineTrack track)
    {
        player.CurrentTitle = NullIfBlank(track.Title);
        player.CurrentArtist = track.IsMessage ? null : NullIfBlank(track.Artist);
        // A music track uses the track's Display value, not the bare title.
        player.CurrentTrack = track.IsMessage ? NullIfBlank(track.Title) : track.Display;
        player.StationName = player.SoundMachineSourceName;
        player.CurrentArtworkUrl = track.ArtworkUrl;
        player.SoundMachineTrackLiked = track.Liked;
        player.SoundMachineTrackIsMessage = track.IsMessage;
        // A SoundMachine track has no local file path.
        player.CurrentTrackPath = null;
    }

    /// <summary>
    /// Makes a new operation current for the player. Cancelling the previous source turns its
    /// pending loads and waits stale, and the backoff and wake fields are reset so nothing carries
    /// over from it.
    /// </summary>
    private static CancellationTokenSource BeginSoundMachineOperationLocked(PlayerState state, bool startsPlayback)
    {
        state.SoundMachineRetryCts?.Cancel();
        CancellationTokenSource op = new();
        state.SoundMachineRetryCts = op;
        state.SoundMachineRetryBackoff = false;
        state.SoundMachineOperationStartsPlayback = startsPlayback;
        state.SoundMachineRetryWake = null;
        state.SoundMachineRetryWakePending = false;
        return op;
    }

    /// <summary>
    /// These sessions are still waiting rather than failed, so they lead to standby instead of a
    /// stop.
    /// </summary>
    private static bool IsSoundMachineWaitingState(SoundMachineSessionState? state) =>
        state is SoundMachineSessionState.Connecting
            or SoundMachineSessionState.WaitingForNetwork
            or SoundMachineSessionState.NothingScheduled;

    /// <summary>
    /// If a retry wait is in progress, its wake source is cancelled to end it. If none is, a
    /// pending flag makes the next wait return immediately instead.
    /// </summary>
    private static void WakeSoundMachineRetryLocked(PlayerState state)
    {
        if (state.SoundMachineRetryWake is { } wake)
            wake.CancelAsync();
        else
            state.SoundMachineRetryWakePending = true;
    }

    /// <summary>
    /// Waits out a retry delay for the operation. It ends early on a wake and throws
    /// OperationCanceledException when the operation itself is cancelled or no longer current. A
    /// completed or woken wait clears the backoff flag as long as the operation is still current.
    /// </summary>
    private async Task WaitSoundMachineRetryAsync(Guid id, CancellationTokenSource op, TimeSpan delay)
    {
        var token = op.Token;
        CancellationTokenSource wake;
        lock (_lock)
        {
            if (!IsSoundMachineOperationCurrentLocked(id, op))
                throw new OperationCanceledException(token);
            var state = _playerStates[id];
            // A wake requested before this wait began: retry at once.
            if (state.SoundMachineRetryWakePending)
            {
                state.SoundMachineRetryWakePending = false;
                state.SoundMachineRetryBackoff = false;
                return;
            }
            // Stored so WakeSoundMachineRetryLocked can find and cancel this wait.
            state.SoundMachineRetryWake = wake = new CancellationTokenSource();
        }

        try
        {
            using var both = CancellationTokenSource.CreateLinkedTokenSource(token, wake.Token);
            try
            {
                // The linked token fires on either a wake or the operation being cancelled.
                await Task.Delay(delay, both.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // A wake ended the wait early: the current operation retries at once.
            }
        }
        finally
        {
            // The ReferenceEquals check leaves alone a wake field that a new operation cleared or
            // a later wait replaced.
            lock (_lock)
                if (_playerStates.TryGetValue(id, out var state)
                    && ReferenceEquals(state.SoundMachineRetryWake, wake))
                {
                    state.SoundMachineRetryWake = null;
                    if (IsSoundMachineOperationCurrentLocked(id, op))
                        state.SoundMachineRetryBackoff = false;
                }

            // The source is disposed only after being unlinked from the state under the lock, so a
            // later wake cannot reach it.
            wake.Dispose();
        }
    }

    /// <summary>
    /// Stalled counts as audible along with Playing. Without a loaded stream the result is always
    /// false.
    /// </summary>
    private bool IsSoundMachineAudibleLocked(PlayerState state) =>
        state.StreamHandle is not 0
        && (ChannelAudibleOverride is { } audible
            ? audible(state.StreamHandle)
            : Bass.ChannelIsActive(state.StreamHandle) is ManagedBass.PlaybackState.Playing
                or ManagedBass.PlaybackState.Stalled);

    /// <summary>
    /// A retry counts as active only while its operation is uncancelled and meant to start
    /// playback.
    /// </summary>
    private static bool IsSoundMachineActiveLocked(Player player, PlayerState state)
    {
        bool retry = state.SoundMachineRetryCts is { IsCancellationRequested: false }
            && state.SoundMachineOperationStartsPlayback;
        return retry || player.State is PlaybackState.Playing or PlaybackState.Buffering;
    }

    // --- SoundMachine standby -------------------------------------------------
    // A SoundMachine player that cannot start is on standby rather than stopped,
    // and leaves it by itself once something starts.

    /// <summary>
    /// Puts an active SoundMachine player with nothing audible on standby. Returns the state
    /// it leaves, for publishing outside the lock; null when there is nothing to mark (not on
    /// a SoundMachine, paused or already on standby, not active, or something still audible).
    /// Caller holds <c>_lock</c>.
    /// </summary>
    private PlaybackState? TryEnterSoundMachineStandbyLocked(Guid id)
    {
        // Metadata is cleared so nothing stale is shown while on standby. LastStopReason is reset
        // because standby is not a stop.
        if (!_players.TryGetValue(id, out var player) || !_playerStates.TryGetValue(id, out var state))
            return null;
        if (player.Type != SourceType.SoundMachine
            || player.State is PlaybackState.Paused or PlaybackState.Standby
            || IsSoundMachineAudibleLocked(state) || !IsSoundMachineActiveLocked(player, state))
            return null;

        PlaybackState from = player.State;
        player.State = PlaybackState.Standby;
        player.LastStopReason = StopReason.None;
        ClearTrackTitle(player);
        player.CurrentArtworkUrl = null;
        player.SoundMachineTrackLiked = false;
        player.SoundMachineTrackIsMessage = false;
        return from;
    }

    private void PublishSoundMachineStandby(Guid id, string name, PlaybackState? from)
    {
        // A null previous state means standby was not entered, so nothing is logged or published.
        if (from is not { } previous) return;
        _logger.LogInformation("Player '{Name}' ({Id}) on standby: SoundMachine has nothing to play right now; it resumes by itself", name, id);
        PublishStateChangeEvent(id, name, previous, PlaybackState.Standby);
    }

    /// <summary>Leaves standby for the current operation; a terminal session also stops
    /// the player.</summary>
    private void EndSoundMachineStandby(Guid id, CancellationTokenSource op,
        SoundMachineSessionState? terminal = null)
    {
        // Only a terminal session stops the player for good. Any other call ends standby with the
        // SoundMachineError reason.
        bool stopForward = terminal is { } f && SoundMachineSessionStates.IsTerminal(f);
        Player? player;
        lock (_lock)
        {
            if (!IsSoundMachineOperationCurrentLocked(id, op)
                || !_players.TryGetValue(id, out player)
                || player.State != PlaybackState.Standby)
                return;
            player.State = PlaybackState.Stopped;
            player.LastStopReason = stopForward ? StopReasonFor(terminal!.Value) : StopReason.SoundMachineError;
        }
        PublishStateChangeEvent(id, player.Name, PlaybackState.Standby, PlaybackState.Stopped);
        if (!stopForward)
            return;

        // A terminal session ends the player: it would otherwise sit on standby
        // waiting for a return that cannot come.
        _ = Task.Run(async () =>
        {
            try { await StopAsync(id).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to stop SoundMachine player {Id} after {State}", id, terminal); }
        });
    }

    /// <summary>
    /// Maps LicenseRequired and TakenOver to their own reasons; every other state becomes
    /// SoundMachineError.
    /// </summary>
    private static StopReason StopReasonFor(SoundMachineSessionState state) => state switch
    {
        SoundMachineSessionState.LicenseRequired =>
            StopReason.LicenseRevoked,
        SoundMachineSessionState.TakenOver => StopReason.SoundMachineTakenOver,
        _ => StopReason.SoundMachineError,
    };

    /// <summary>
    /// Current means the same source instance is still stored for the player and has not been
    /// cancelled. A replaced or cancelled operation fails this check.
    /// </summary>
    private bool IsSoundMachineOperationCurrentLocked(Guid id, CancellationTokenSource op) =>
        _playerStates.TryGetValue(id, out var state)
        && ReferenceEquals(state.SoundMachineRetryCts, op)
        && !op.IsCancellationRequested;

    /// <summary>
    /// Clears the operation without cancelling it, and only if it is still the stored instance.
    /// </summary>
    private void EndSoundMachineOperation(Guid id, CancellationTokenSource op)
    {
        lock (_lock)
        {
            if (_playerStates.TryGetValue(id, out var state) && ReferenceEquals(state.SoundMachineRetryCts, op))
            {
                state.SoundMachineRetryCts = null;
                state.SoundMachineRetryBackoff = false;
            }
        }
    }

    /// <summary>
    /// Replaces the failed operation with a new one that starts playback and backs off, then runs
    /// the start retry on the thread pool. Does nothing if expected is no longer current.
    /// </summary>
    private void BeginSoundMachineRetry(Guid id, CancellationTokenSource expected, SoundMachineSessionState failure)
    {
        CancellationTokenSource op;
        PlaybackState? marked = null;
        string playerName;
        lock (_lock)
        {
            if (!IsSoundMachineOperationCurrentLocked(id, expected))
                return;
            var state = _playerStates[id];
            // Falls back to "?" when the player is gone, so the log and event still have a name.
            playerName = _players.TryGetValue(id, out var p) ? p.Name : "?";
            op = BeginSoundMachineOperationLocked(state, startsPlayback: true);
            state.SoundMachineRetryBackoff = true;
            // A session that is still waiting puts the player on standby.
            if (IsSoundMachineWaitingState(failure))
                marked = TryEnterSoundMachineStandbyLocked(id);
        }
        PublishSoundMachineStandby(id, playerName, marked);
        // A NothingScheduled failure is passed on as nothing scheduled.
        _ = Task.Run(() => RunSoundMachineStartRetryAsync(id, op, nothingScheduled: failure == SoundMachineSessionState.NothingScheduled));
    }

    /// <summary>
    /// Like BeginSoundMachineRetry, but for repeated download failures. The new operation starts
    /// playback only if the player was playing, and TryEnterSoundMachineStandbyLocked still
    /// declines if the player is not active.
    /// </summary>
    private void BeginSoundMachineLoadRetry(
        Guid id,
        CancellationTokenSource expected,
        Player player,
        bool wasPlaying,
        IReadOnlySet<Guid> savedRoutes)
    {
        CancellationTokenSource op;
        PlaybackState? marked;
        lock (_lock)
        {
            if (!IsSoundMachineOperationCurrentLocked(id, expected))
                return;
            var state = _playerStates[id];
            op = BeginSoundMachineOperationLocked(state, wasPlaying);
            state.SoundMachineRetryBackoff = true;
            // The track keeps failing to download, so the player is on standby
            // until it can play.
            marked = TryEnterSoundMachineStandbyLocked(id);
        }
        // The delay is logged in whole seconds; the fraction is dropped.
        _logger.LogWarning(
            "Player '{Name}' ({Id}) SoundMachine tracks keep failing to download; retrying every {Delay}s",
            player.Name, id, (int)SoundMachineLoadRetryDelay.TotalSeconds);
        PublishSoundMachineStandby(id, player.Name, marked);
        // The session is told it is waiting for the network, and a DownloadsFailing alert is
        // published.
        _soundMachine?.ReportWaitingForNetwork(id, SoundMachineDownloadFailingMessage);
        PublishPlayerAlert(id, player.Name, PlayerAlertKind.DownloadsFailing);
        _ = Task.Run(() => RunSoundMachineLoadRetryAsync(id, op, player, wasPlaying, savedRoutes));
    }

    /// <summary>
    /// The publish task is not awaited.
    /// </summary>
    private void PublishPlayerAlert(Guid id, string name, PlayerAlertKind kind) =>
        _eventPublisher.PublishAsync(new PlayerAlertEvent { PlayerId = id, PlayerName = name, Kind = kind });

    private void CancelSoundMachineRetry(Guid id)
    {
        lock (_lock)
            CancelSoundMachineRetryLocked(id);
    }

    /// <summary>
    /// Cancelling the source makes any load or wait still holding it see itself as stale.
    /// </summary>
    private void CancelSoundMachineRetryLocked(Guid id)
    {
        if (!_playerStates.TryGetValue(id, out var state))
            return;
        if (state.SoundMachineRetryCts is { } op)
        {
            op.Cancel();
            state.SoundMachineRetryCts = null;
            state.SoundMachineRetryBackoff = false;
        }
    }

    private void EnsureSoundMachineSubscribed(ISoundMachinePlayback sm)
    {
        // The exchange subscribes the handler only once, even if callers race here.
        if (Interlocked.Exchange(ref _soundMachineSubscribed, 1) == 0)
            sm.SessionStateChanged += OnSoundMachineSessionChanged;
    }

    /// <summary>
    /// Mirrors the SoundMachine session state into the player the host sees; a terminal
    /// state stops a player that is not stopped yet.
    /// </summary>
    private void OnSoundMachineSessionChanged(Guid playerId, SoundMachineSessionState newState, string? message)
    {
        Player? player;
        SoundMachineSessionState oldState;
        bool stopForward;
        PlaybackState? marked = null;
        lock (_lock)
        {
            if (!_players.TryGetValue(playerId, out player))
                return;
            // A player with no earlier session state reports the enum's default value as the old
            // state.
            oldState = player.SoundMachineState.GetValueOrDefault();
            player.SoundMachineState = newState;
            // Relies on enum order: states at or below Connecting carry no error message.
            player.SoundMachineError = newState <= SoundMachineSessionState.Connecting ? null : message;
            // A session that is still waiting puts the player on standby.
            if (IsSoundMachineWaitingState(newState))
                marked = TryEnterSoundMachineStandbyLocked(playerId);
            stopForward = SoundMachineSessionStates.IsTerminal(newState) && player.State != PlaybackState.Stopped;
            // A terminal state always sets the reason when it stops the player. On a player that
            // was already stopped, it only fills in a reason that is still None.
            if (stopForward || (SoundMachineSessionStates.IsTerminal(newState) && player.LastStopReason == StopReason.None))
                player.LastStopReason = StopReasonFor(newState);
        }

        // A terminal session cancels any pending retry so it cannot restart playback.
        if (SoundMachineSessionStates.IsTerminal(newState))
            CancelSoundMachineRetry(playerId);
        _eventPublisher.PublishAsync(new SoundMachineSessionChangedEvent
        {
            PlayerId = playerId,
            AccountId = player.SoundMachineAccountId,
            OldState = oldState,
            NewState = newState,
            ErrorMessage = message,
        });
        PublishSoundMachineStandby(playerId, player.Name, marked);

        if (stopForward)
        {
            _logger.LogWarning("Player '{Name}' ({Id}) stopped by SoundMachine: {State} — {Reason}", player.Name, playerId, newState, message);
            // The stop runs on the thread pool so the session callback returns without waiting on
            // StopAsync.
            _ = Task.Run(async () =>
            {
                try
                {
                    await StopAsync(playerId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to stop SoundMachine player {Id} after {State}", playerId, newState);
                }
            });
        }
    }
}
