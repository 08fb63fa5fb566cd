using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Manages audio playback using ManagedBass.
/// </summary>
public sealed partial class PlayerManager : IPlayerManager
{
    /// <summary>
    /// Per-player runtime state, stored in a single dictionary.
    /// </summary>
    private sealed partial class PlayerState
    {
        public int OutputMixerHandle { get; set; }
        public string? CurrentPath { get; set; }
        public OBMENIA.Core.Domain.ValueObjects.Duration Duration { get; set; }
        public int EndSyncHandle { get; set; }
        public CrossfadeState CrossfadeState { get; set; }
        public int CrossfadeSyncHandle { get; set; }
        public int PreloadSyncHandle { get; set; }
        public int NextStreamHandle { get; set; }
        public string? NextPath { get; set; }
        public Track? NextTrack { get; set; }
        public CancellationTokenSource? CrossfadeCts { get; set; }

        /// <summary>
        /// Signalled when the outgoing track's crossfade may go ahead.
        /// </summary>
        public TaskCompletionSource? CrossfadeFadeSignal { get; set; }

        /// <summary>
        /// Set when a track-end event fires while the next track is still preloading.
        /// </summary>
        public bool TrackEndedDuringPreload { get; set; }

        public DateTime? TrackEndedSeenAt { get; set; }

        public bool IsAdvancingTrack { get; set; }

        public bool IsStream { get; set; }

        public int MetaSyncHandle { get; set; }

        public int OggChangeSyncHandle { get; set; }

        /// <summary>
        /// First time this player's position has been seen stuck.
        /// </summary>
        public DateTime? StallStartTime { get; set; }

        /// <summary>
        /// Set once a stall on this playback has been reported as skipped.
        /// </summary>
        public bool StallSkipLogEmitted { get; set; }

        /// <summary>
        /// Position at the last stall check.
        /// </summary>
        public double LastStallCheckPosition { get; set; } = -1;

        /// <summary>
        /// When the player's window title was last polled.
        /// </summary>
        public DateTime LastWindowTitlePoll { get; set; }

        /// <summary>
        /// The SoundMachine file currently decoding.
        /// </summary>
        public SoundMachineTrack? SoundMachineTrack { get; set; }

        /// <summary>
        /// The SoundMachine track being crossfaded or preloaded to, set alongside
        /// <see cref="NextPath"/>.
        /// </summary>
        public SoundMachineTrack? NextSoundMachineTrack { get; set; }

        /// <summary>
        /// The SoundMachine operation in progress (a start or a download retry);
        /// cancelled when the operation is superseded.
        /// </summary>
        public CancellationTokenSource? SoundMachineRetryCts { get; set; }

        /// <summary>
        /// True while the current SoundMachine operation waits between retries.
        /// </summary>
        public bool SoundMachineRetryBackoff { get; set; }

        /// <summary>
        /// Whether the current SoundMachine operation starts playback once its first
        /// track is loaded.
        /// </summary>
        public bool SoundMachineOperationStartsPlayback { get; set; }

        /// <summary>
        /// Wakes a backoff wait of the current SoundMachine operation early.
        /// </summary>
        public CancellationTokenSource? SoundMachineRetryWake { get; set; }

        /// <summary>
        /// True once <see cref="SoundMachineRetryWake"/> has fired, until the next wait starts.
        /// </summary>
        public bool SoundMachineRetryWakePending { get; set; }

        /// <summary>
        /// The SoundMachine track most recently reported as playing on this player.
        /// </summary>
        public SoundMachineTrack? LastReportedSoundMachineTrack { get; set; }

        /// <summary>
        /// True while a SoundMachine skip is being applied.
        /// </summary>
        public bool SoundMachineSkipInFlight { get; set; }

        /// <summary>
        /// True when a SoundMachine skip was issued from Paused.
        /// </summary>
        public bool SoundMachineSkipFromPaused { get; set; }
    }

    /// <summary>
    /// Skips to the next track in the queue.
    /// </summary>
    /// <param name="id">The player ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the asynchronous skip operation.</returns>
    /// <exception cref="InvalidOperationException">Thrown when player is not found.</exception>
    public async Task SkipAsync(Guid id, CancellationToken cancellationToken = default)
    {
        Core.Domain.Entities.Player player;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(id, out player!))
            {
                throw new InvalidOperationException($"Player with ID {id} not found");
            }
        }

        if (player.Type == SourceType.SoundMachine)
        {
            bool messagePlaying;
            using (_lock.EnterScope())
            {
                // A message that is playing or paused can't be skipped.
                messagePlaying = player.State is PlaybackState.Playing or PlaybackState.Paused
                    && _playerStates.TryGetValue(id, out PlayerState? state)
                    && state.SoundMachineTrack?.IsMessage == true;
            }

            if (messagePlaying)
            {
                throw new SoundMachineActionUnavailableException(SoundMachineMessagePlayingMessage);
            }

            await SkipSoundMachineTrackAsync(id, player, cancellationToken, null);
            return;
        }

        await AdvanceTrackAsync(id, cancellationToken);
    }

    /// <summary>
    /// Starts the crossfade out of the given stream if it is still the player's current one.
    /// While the next track is still being prepared, signals the waiting fade instead.
    /// </summary>
    private async Task StartCrossfadeIfCurrentAsync(Guid playerId, int outgoingStream)
    {
        using (_lock.EnterScope())
        {
            if (!_playerStates.TryGetValue(playerId, out PlayerState? state) || state.StreamHandle != outgoingStream)
            {
                return;
            }

            if (state.CrossfadeState == CrossfadeState.PreparingNext)
            {
                state.CrossfadeFadeSignal?.TrySetResult();
                return;
            }
        }

        await StartCrossfadeAsync(playerId, outgoingStream, true, CancellationToken.None);
    }

    /// <summary>
    /// Tries once more to attach process loopback capture to a player that has none.
    /// </summary>
    private async Task RetryProcessLoopbackAttachAsync(Guid playerId)
    {
        Core.Domain.Entities.Player? player;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(playerId, out player))
            {
                return;
            }

            if (_processLoopbackHandles.ContainsKey(playerId))
            {
                return;
            }
        }

        try
        {
            await ActivateProcessLoopbackAsync(playerId, player, CancellationToken.None);
            _sessionWatcher?.Unregister(playerId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Retry attach for player {Id} failed; will try again", playerId);
        }
    }

    /// <summary>
    /// Keeps fetching and loading the next SoundMachine track after failed downloads,
    /// until one loads or the operation is superseded.
    /// </summary>
    private async Task RunSoundMachineLoadRetryAsync(
        Guid id,
        CancellationTokenSource op,
        Core.Domain.Entities.Player player,
        bool wasPlaying,
        IReadOnlySet<Guid>? savedRoutes)
    {
        CancellationToken token = op.Token;
        try
        {
            while (true)
            {
                try
                {
                    await WaitSoundMachineRetryAsync(id, op, SoundMachineLoadRetryDelay);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                using (_lock.EnterScope())
                {
                    if (!IsSoundMachineOperationCurrentLocked(id, op))
                    {
                        return;
                    }

                    _playerStates[id].SoundMachineRetryBackoff = false;
                }

                ISoundMachinePlayback? soundMachine = _soundMachine;
                if (soundMachine == null)
                {
                    return;
                }

                SoundMachineTrack track;
                try
                {
                    track = await soundMachine.NextAsync(id, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SoundMachineException ex)
                {
                    _logger.LogWarning("Player '{Name}' ({Id}) SoundMachine next track unavailable: {State} {Reason}", player.Name, id, ex.State, ex.Message);
                    return;
                }

                try
                {
                    if (await LoadSoundMachineTrackAsync(id, player, track, op, savedRoutes, wasPlaying, token))
                    {
                        soundMachine.ReportPlaying(id);
                        _logger.LogInformation("Player '{Name}' ({Id}) SoundMachine track downloads work again", player.Name, id);
                        PublishPlayerAlert(id, player.Name, PlayerAlertKind.DownloadsRecovered);
                    }

                    return;
                }
                catch (Exception) when (op.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Player '{Name}' ({Id}) SoundMachine track '{Track}' still fails to download", player.Name, id, track.Display);

                    PlaybackState? standbyState;
                    using (_lock.EnterScope())
                    {
                        if (!IsSoundMachineOperationCurrentLocked(id, op))
                        {
                            return;
                        }

                        _playerStates[id].SoundMachineRetryBackoff = true;
                        standbyState = TryEnterSoundMachineStandbyLocked(id);
                    }

                    PublishSoundMachineStandby(id, player.Name, standbyState);
                    _soundMachine?.ReportWaitingForNetwork(id, SoundMachineDownloadFailingMessage);
                }
            }
        }
        finally
        {
            EndSoundMachineOperation(id, op);
        }
    }

    /// <summary>
    /// Keeps trying to start SoundMachine on a player with growing delays, then loads
    /// the first track it hands back.
    /// </summary>
    private async Task RunSoundMachineStartRetryAsync(Guid id, CancellationTokenSource op, bool nothingScheduled)
    {
        CancellationToken token = op.Token;
        TimeSpan delay = nothingScheduled ? SoundMachineNothingScheduledRetryDelay : SoundMachineRetryFirstDelay;
        try
        {
            do
            {
                try
                {
                    await WaitSoundMachineRetryAsync(id, op, delay);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                delay = nothingScheduled
                    ? SoundMachineNothingScheduledRetryDelay
                    : TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, SoundMachineRetryMaxDelay.TotalSeconds));

                Core.Domain.Entities.Player? player;
                using (_lock.EnterScope())
                {
                    if (!IsSoundMachineOperationCurrentLocked(id, op))
                    {
                        return;
                    }

                    _players.TryGetValue(id, out player);
                    _playerStates[id].SoundMachineRetryBackoff = false;
                }

                ISoundMachinePlayback? soundMachine = _soundMachine;
                if (player == null || soundMachine == null)
                {
                    return;
                }

                SoundMachineTrack track;
                try
                {
                    track = nothingScheduled
                        ? await soundMachine.StartWithoutTakeoverAsync(player, token)
                        : await soundMachine.StartAsync(player, token);
                }
                catch (SoundMachineException ex) when (ex.IsTransient)
                {
                    _logger.LogDebug("Player '{Name}' ({Id}) SoundMachine still unavailable: {Reason}", player.Name, id, ex.Message);

                    if (ex.State == SoundMachineSessionState.NothingScheduled && !nothingScheduled)
                    {
                        nothingScheduled = true;
                        delay = SoundMachineNothingScheduledRetryDelay;
                    }

                    using (_lock.EnterScope())
                    {
                        if (IsSoundMachineOperationCurrentLocked(id, op))
                        {
                            _playerStates[id].SoundMachineRetryBackoff = true;
                        }
                    }

                    continue;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Player '{Name}' ({Id}) SoundMachine retry stopped", player.Name, id);
                    EndSoundMachineStandby(id, op, (ex as SoundMachineException)?.State);
                    return;
                }

                try
                {
                    if (await LoadSoundMachineTrackAsync(id, player, track, op, null, true, token))
                    {
                        _logger.LogInformation("Player '{Name}' ({Id}) SoundMachine playback started after retry", player.Name, id);
                    }
                }
                catch (Exception ex) when (!op.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Player '{Name}' ({Id}) first SoundMachine track failed to load after retry; retrying downloads in the background", player.Name, id);
                    BeginSoundMachineLoadRetry(id, op, player, true, NoSavedRoutes);
                }
                catch (Exception)
                {
                    // The operation was superseded.
                }

                return;
            }
            while (!token.IsCancellationRequested);
        }
        finally
        {
            EndSoundMachineOperation(id, op);
        }
    }
}
