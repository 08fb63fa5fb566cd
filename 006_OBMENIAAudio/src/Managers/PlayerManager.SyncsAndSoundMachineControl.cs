using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using ManagedBass;
using ManagedBass.Mix;
using Microsoft.Extensions.Logging;
using OBMENIA.AirPlay;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager
{
    #region Syncs
    /// <summary>
    /// Registers up to three syncs on the current stream: End always; Crossfade and Preload only
    /// when CrossfadeDuration &gt; 0 and the track is long enough. Each sync handle is stored on
    /// the state so RemoveTrackEndSyncs can detach it later.
    /// </summary>
    private void RegisterTrackEndSyncs(Guid playerId, PlayerState state, Player player)
    {
        // The handle is captured here so each callback can tell whether the state has since moved
        // on to another stream.
        int handle = state.StreamHandle;

        state.EndSyncHandle = Bass.ChannelSetSync(
            handle,
            SyncFlags.End,
            0,
            (_, _, _, _) =>
            {
                // Sync callbacks run on a BASS thread. The work is moved to the thread pool so the
                // callback returns at once and never waits on _lock.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Passing the captured handle lets OnTrackEndAsync drop an End sync from a
                        // stream that a crossfade has already replaced.
                        await OnTrackEndAsync(playerId, handle);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Player '{Name}' ({Id}) failed to handle track end",
                            player.Name, playerId);
                    }
                });
            });

        float crossfadeDuration = player.CrossfadeDuration;
        if (crossfadeDuration > 0)
        {
            // The track must be at least one second longer than the crossfade, so the crossfade
            // point stays past the start. A 5 s crossfade needs a track over 6 s; with a 200 s
            // track it triggers at 195 s.
            if (state.Duration.TotalSeconds > crossfadeDuration + 1.0)
            {
                double triggerPosition = state.Duration.TotalSeconds - crossfadeDuration;
                // Position syncs take a byte offset, so the trigger time is converted with this
                // stream's own format.
                long triggerBytes = Bass.ChannelSeconds2Bytes(handle, triggerPosition);

                state.CrossfadeSyncHandle = Bass.ChannelSetSync(
                    handle,
                    SyncFlags.Position,
                    triggerBytes,
                    (_, _, _, _) =>
                    {

                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                _logger.LogDebug("Player '{Name}' ({Id}) crossfade sync triggered at {Position}s",
                                    player.Name, playerId, triggerPosition);
                                await StartCrossfadeIfCurrentAsync(playerId, handle);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Player '{Name}' ({Id}) failed to start crossfade",
                                    player.Name, playerId);
                            }
                        });
                    });

                _logger.LogDebug("Player '{Name}' ({Id}) registered crossfade sync at {Position}s (duration: {Duration}s)",
                    player.Name, playerId, triggerPosition, crossfadeDuration);

                // Pre-emptive load: start loading the next playlist track well before the
                // crossfade point, so that a slow download gets a head start.
                const double preloadLeadTimeSeconds = 25.0;
                // Worked example: a 200 s track with a 5 s crossfade has its trigger at 195 s, so
                // the preload starts at 170 s. With a 20 s track the preload position is negative
                // and no preload sync is set.
                double preloadPosition = triggerPosition - preloadLeadTimeSeconds;

                // A negative position means the query failed; it is treated as the start of the
                // track.
                long currentBytes = Bass.ChannelGetPosition(handle, PositionFlags.Bytes);
                double currentPosition = currentBytes >= 0
                    ? Bass.ChannelBytes2Seconds(handle, currentBytes)
                    : 0.0;

                // The preload sync is set only when its point is still more than one second ahead.
                // A point already passed would never fire, and the crossfade sync then loads the
                // next track itself.
                if (preloadPosition > currentPosition + 1.0)
                {
                    long preloadBytes = Bass.ChannelSeconds2Bytes(handle, preloadPosition);

                    state.PreloadSyncHandle = Bass.ChannelSetSync(
                        handle,
                        SyncFlags.Position,
                        preloadBytes,
                        (_, _, _, _) =>
                        {
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    _logger.LogDebug("Player '{Name}' ({Id}) preload sync triggered at {Position}s",
                                        player.Name, playerId, preloadPosition);
                                    // atFadePoint false only loads the next track. The crossfade
                                    // point or the track end later performs the actual switch.
                                    await StartCrossfadeAsync(playerId, handle, atFadePoint: false, CancellationToken.None);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Player '{Name}' ({Id}) failed to preload the next track",
                                        player.Name, playerId);
                                }
                            });
                        });
                }
            }
        }
    }

    /// <summary> Handles the natural end of the stream by advancing to the next track. </summary>
    internal async Task OnTrackEndAsync(Guid playerId, int streamHandle)
    {
        // OnTrackEndAsync runs from the End sync. The player may have been removed, its stream
        // replaced, a crossfade may be active, or another advance may be in flight; each case
        // returns without advancing.
        Player? player;
        PlayerState? state;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(playerId, out player) ||
                !_playerStates.TryGetValue(playerId, out state))
            {
                return;
            }

            // The stream no longer matches the captured handle, so this End sync belongs to an
            // earlier stream and must not advance the new one.
            if (state.StreamHandle != streamHandle)
            {
                _logger.LogDebug("Player '{Name}' ({Id}) ignoring End sync because stream has changed (Crossfade completed?)",
                    player.Name, playerId);
                return;
            }

            // When the stream ends while the preload is still running, the crossfade is told to
            // perform the advance. Advancing here as well would skip a track.
            if (state.CrossfadeState == CrossfadeState.PreparingNext)
            {
                // The next track is still loading: signal the crossfade's wait so it takes over the advance.
                state.TrackEndedDuringPreload = true;
                state.CrossfadeFadeSignal?.TrySetResult();
                _logger.LogDebug("Player '{Name}' ({Id}) track ended while the next track is still loading; the crossfade takes over the advance",
                    player.Name, playerId);
                return;
            }

            // Any other crossfade state already owns the transition.
            if (state.CrossfadeState != CrossfadeState.None)
            {
                _logger.LogDebug("Player '{Name}' ({Id}) ignoring End sync because crossfade is in progress (state: {State})",
                    player.Name, playerId, state.CrossfadeState);
                return;
            }

            // IsAdvancingTrack is the exclusion guard. It is tested and set under the same lock,
            // so only one End sync can start an advance. RunHeldAdvanceAsync clears it again.
            if (state.IsAdvancingTrack)
            {
                _logger.LogDebug("Player '{Name}' ({Id}) ignoring End sync because track advancement is already in progress",
                    player.Name, playerId);
                return;
            }

            state.IsAdvancingTrack = true;
        }

        _logger.LogDebug("Player '{Name}' ({Id}) track ended, auto-advancing to next track",
            player.Name, playerId);

        // The advance runs outside the lock, because AdvanceTrackAsync is async and may take a
        // long time.
        await RunHeldAdvanceAsync(playerId, state, () => AdvanceTrackAsync(playerId, CancellationToken.None));
    }

    /// <summary>
    /// Each sync is removed from the stream that state.StreamHandle currently names. Call this
    /// before StreamHandle changes, or the removals target the wrong channel. Zeroing each handle
    /// makes a second call do nothing.
    /// </summary>
    private static void RemoveTrackEndSyncs(PlayerState state)
    {
        if (state.EndSyncHandle != 0)
        {
            Bass.ChannelRemoveSync(state.StreamHandle, state.EndSyncHandle);
            state.EndSyncHandle = 0;
        }

        if (state.CrossfadeSyncHandle != 0)
        {
            Bass.ChannelRemoveSync(state.StreamHandle, state.CrossfadeSyncHandle);
            state.CrossfadeSyncHandle = 0;
        }

        if (state.PreloadSyncHandle != 0)
        {
            Bass.ChannelRemoveSync(state.StreamHandle, state.PreloadSyncHandle);
            state.PreloadSyncHandle = 0;
        }
    }

    /// <summary> Runs a track advance and always releases the exclusion guard, logging failures. </summary>
    private async Task RunHeldAdvanceAsync(Guid playerId, PlayerState state, Func<Task> advance)
    {
        try
        {
            // Failures are logged, not rethrown. The End sync's Task.Run has nothing that would
            // observe them.
            await advance();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Player '{Name}' ({Id}) failed to auto-advance to next track",
                _playerNames.GetValueOrDefault(playerId, "?"), playerId);
        }
        finally
        {
            // The guard is cleared under the lock whether the advance succeeded or failed.
            // Otherwise every later End sync would be ignored.
            using (_lock.EnterScope())
            {
                state.IsAdvancingTrack = false;
            }
        }
    }

    /// <summary> Registers metadata sync handlers for stream metadata updates. </summary>
    private void RegisterMetadataSyncs(Guid playerId, PlayerState state, Player player)
    {
        int handle = state.StreamHandle;
        state.MetaSyncHandle = Bass.ChannelSetSync(handle, SyncFlags.MetadataReceived, 0, (_, _, _, _) =>
        {
            _ = Task.Run(() =>
            {
                try
                {
                    string? title;
                    using (_lock.EnterScope())
                    {
                        // If the stream has already been changed (for example, Crossfade completed), we should ignore the meta sync for the old stream handle.
                        if (state.StreamHandle != handle)
                        {
                            return;
                        }

                        title = GetCurrentStreamTitle(handle);
                        // A null title, or one equal to the current track, publishes nothing. This
                        // avoids duplicate state events when both syncs fire for the same change.
                        if (title == null || title == player.CurrentTrack)
                        {
                            return;
                        }

                        player.CurrentTrack = title;
                    }

                    _logger.LogDebug("Player '{Name}' ({Id}) stream metadata updated: {Title}",
                        player.Name, playerId, title);

                    // The playback state is published unchanged as both old and new state. The
                    // event only carries the new CurrentTrack.
                    PublishStateChangeEvent(playerId, player.Name, player.State, player.State);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Player '{Name}' ({Id}) failed to process metadata update",
                        player.Name, playerId);
                }
            });
        });

        // Handle OGG/Vorbis metadata updates specifically
        state.OggChangeSyncHandle = Bass.ChannelSetSync(handle,
            SyncFlags.OggChange,
            0,
            (_, _, _, _) =>
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        string? title;
                        using (_lock.EnterScope())
                        {
                            // Ignore a stale sync from a stream that has already been replaced.
                            if (state.StreamHandle != handle)
                            {
                                return;
                            }

                            title = GetCurrentStreamTitle(handle);
                            if (title == null || title == player.CurrentTrack)
                            {
                                return;
                            }

                            player.CurrentTrack = title;
                        }

                        _logger.LogDebug("Player '{Name}' ({Id}) OGG stream metadata updated: {Title}",
                            player.Name, playerId, title);

                        PublishStateChangeEvent(playerId, player.Name, player.State, player.State);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Player '{Name}' ({Id}) failed to process OGG metadata update",
                            player.Name, playerId);
                    }
                });
            });

        _logger.LogDebug("Player '{Name}' ({Id}) registered metadata syncs", player.Name, playerId);
    }

    /// <summary>
    /// As with the track-end syncs, this must run while StreamHandle still names the stream the
    /// syncs were set on.
    /// </summary>
    private static void RemoveMetadataSyncs(PlayerState state)
    {
        if (state.MetaSyncHandle != 0)
        {
            Bass.ChannelRemoveSync(state.StreamHandle, state.MetaSyncHandle);
            state.MetaSyncHandle = 0;
        }

        if (state.OggChangeSyncHandle != 0)
        {
            Bass.ChannelRemoveSync(state.StreamHandle, state.OggChangeSyncHandle);
            state.OggChangeSyncHandle = 0;
        }
    }

    /// <summary> Cleans up crossfade state and resources. </summary>
    private void CleanupCrossfade(Guid playerId)
    {
        using (_lock.EnterScope())
        {
            if (!_playerStates.TryGetValue(playerId, out var state))
            {
                return;
            }

            CleanupCrossfadeLocked(playerId, state);
        }
    }

    /// <summary> Cleans up the crossfade resources. The caller must hold the state lock. </summary>
    private void CleanupCrossfadeLocked(Guid playerId, PlayerState state)
    {
        // CancellationTokenSource is IDisposable, so it is disposed as well as cancelled.
        state.CrossfadeCts?.Cancel();
        state.CrossfadeCts?.Dispose();
        state.CrossfadeCts = null;

        if (state.NextStreamHandle != 0)
        {
            if (state.OutputMixerHandle != 0)
            {
                // The next stream is taken out of the output mixer before it is freed, so the
                // mixer never keeps a freed source.
                BassMix.MixerRemoveChannel(state.NextStreamHandle);
            }

            Bass.StreamFree(state.NextStreamHandle);
            state.NextStreamHandle = 0;
        }

        state.NextPath = null;
        state.NextTrack = null;

        // A looked-ahead SoundMachine track that never started playing is reported with no progress.
        if (state.NextSoundMachineTrack is { } unusedLookAhead)
        {
            _soundMachine?.ReportProgress(playerId, unusedLookAhead, 0);
            state.NextSoundMachineTrack = null;
        }

        if (state.CrossfadeState != CrossfadeState.None)
        {
            _logger.LogDebug("Player '{Name}' ({Id}) cleaned up crossfade resources",
                _playerNames.GetValueOrDefault(playerId, "?"), playerId);
        }

        state.CrossfadeState = CrossfadeState.None;
        // Dropping the signal means a later End sync finds nothing to complete. Its TrySetResult
        // call is null-conditional.
        state.CrossfadeFadeSignal = null;
        // The flag is reset so the next crossfade starts with no record of an earlier early end.
        state.TrackEndedDuringPreload = false;
    }
    #endregion

    #region SoundMachine

    /// <summary> How long a nothing-scheduled SoundMachine player waits before asking again. </summary>
    internal TimeSpan SoundMachineNothingScheduledRetryDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary> How long a failed SoundMachine track load waits before it is retried. </summary>
    internal TimeSpan SoundMachineLoadRetryDelay { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary> Supplies the license check; the API wires this to the license service at startup. </summary>
    public void SetSoundMachineLicenseCheck(Func<bool> isLicensed)
    {
        ArgumentNullException.ThrowIfNull(isLicensed);
        _isSoundMachineLicensed = isLicensed;
    }

    // Starts SoundMachine playback by loading the first track.
    private async Task PlaySoundMachineAsync(Guid id, Player player, CancellationToken cancellationToken)
    {
        // An unlicensed installation may not start SoundMachine players.
        if (!_isSoundMachineLicensed!())
        {
            player.LastStopReason = StopReason.LicenseRevoked;
            _logger.LogWarning("Player '{Name}' ({Id}) not started: {Reason}", player.Name, id, SoundMachineLicenseMessage);
            throw new InvalidOperationException(SoundMachineLicenseMessage);
        }

        var soundMachine = _soundMachine ?? throw new InvalidOperationException(SoundMachineUnavailableMessage);

        EnsureSoundMachineSubscribed(soundMachine);

        bool alreadyPlaying = false;
        bool alreadyStandby = false;
        bool standbyMaintained = false;
        CancellationTokenSource? standbyCts = null;
        using (_lock.EnterScope())
        {
            if (!_playerStates.TryGetValue(id, out var state))
            {
                throw new InvalidOperationException($"Player state for ID {id} not found");
            }

            // A loaded SoundMachine stream means the player is already carrying a track.
            bool hasSoundMachineStream = state.StreamHandle != 0 && state.SoundMachineTrack != null;
            if (player.State == PlaybackState.Standby && state.SoundMachineRetryCts is { IsCancellationRequested: false })
            {
                // Standby: a retry in backoff is woken now; otherwise the SoundMachine is asked to check again.
                if (state.SoundMachineRetryBackoff)
                {
                    WakeSoundMachineRetryLocked(state);
                    standbyMaintained = true;
                }
                else
                {
                    alreadyStandby = true;
                }
            }
            else if (hasSoundMachineStream && player.State == PlaybackState.Paused)
            {
                alreadyPlaying = true;
            }
            else if (!hasSoundMachineStream || player.State != PlaybackState.Playing ||
                     Bass.ChannelIsActive(state.StreamHandle) == ManagedBass.PlaybackState.Stopped)
            {
                // Nothing is audibly playing: start a new operation unless an advance is between tracks or a retry is still pending.
                if (!IsBetweenTracksLocked(player, state) &&
                    (state.SoundMachineRetryCts is null or { IsCancellationRequested: true } || state.SoundMachineRetryBackoff))
                {
                    standbyCts = BeginSoundMachineOperationLocked(state, true);
                }
            }
        }

        if (standbyMaintained)
        {
            _logger.LogInformation("Player '{Name}' ({Id}) on standby: retrying SoundMachine now", player.Name, id);
            return;
        }

        if (alreadyStandby)
        {
            // A standby retry is pending: ask the SoundMachine to check now.
            _logger.LogInformation("Player '{Name}' ({Id}) on standby: checking SoundMachine now", player.Name, id);
            soundMachine.CheckNow(id);
            return;
        }

        if (alreadyPlaying)
        {
            // Paused with its stream loaded: resume instead of restarting the track.
            ResumeLoadedStream(id, player);
            return;
        }

        // A null standbyCts here means none of the branches took ownership, so another start or
        // advance is already under way.
        if (standbyCts is null)
        {
            // An operation is already in flight; treat the request as a duplicate and leave the in-flight operation to finish.
            _logger.LogDebug("Player '{Name}' ({Id}) SoundMachine already playing or starting; ignoring duplicate start", player.Name, id);
            return;
        }

        // Linked to the caller's token so that either the caller or the operation can cancel the request.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, standbyCts.Token);
        try
        {
            OBMENIA.Core.Domain.Entities.SoundMachineTrack first;
            try
            {
                first = await soundMachine.StartAsync(player, linked.Token);
            }
            catch (SoundMachineException ex) when (ex.IsTransient)
            {
                _logger.LogWarning("Player '{Name}' ({Id}) SoundMachine unavailable ({Reason}); retrying in the background", player.Name, id, ex.Message);
                BeginSoundMachineRetry(id, standbyCts, ex.State);
                return;
            }
            catch (OperationCanceledException) when (standbyCts.IsCancellationRequested)
            {
                _logger.LogDebug("Player '{Name}' ({Id}) SoundMachine start cancelled (stopped)", player.Name, id);
                return;
            }

            try
            {
                // A null savedRoutes here, against NoSavedRoutes in the retry below, marks a first
                // start.
                await LoadSoundMachineTrackAsync(id, player, first, standbyCts, null, start: true, linked.Token);
            }
            catch (Exception) when (standbyCts.IsCancellationRequested)
            {
                // Stopped or superseded during the load.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Player '{Name}' ({Id}) first SoundMachine track failed to load; retrying downloads in the background", player.Name, id);
                BeginSoundMachineLoadRetry(id, standbyCts, player, wasPlaying: true, NoSavedRoutes);
            }
        }
        finally
        {
            // Runs on every path, including the handed-off retries. What it releases depends on
            // EndSoundMachineOperation.
            EndSoundMachineOperation(id, standbyCts);
        }
    }

    // Next: skips the current SoundMachine track on the server and advances; also allowed while paused.
    private async Task SkipSoundMachineTrackAsync(Guid id, Player player, CancellationToken cancellationToken, SoundMachineTrack? expectedTrack = null)
    {
        // A track is skipped only when it is Playing or Paused and no other skip is in flight. The
        // flag is taken under the lock, so two concurrent Next requests cannot both skip the
        // server track.
        SoundMachineTrack? current = null;
        bool alreadySkipping = false;

        PlayerState? state;
        using (_lock.EnterScope())
        {
            if (_playerStates.TryGetValue(id, out state))
            {
                alreadySkipping = state.SoundMachineSkipInFlight;
                if (!alreadySkipping && player.State is PlaybackState.Playing or PlaybackState.Paused)
                {
                    current = state.SoundMachineTrack;
                }

                // A dislike re-checks its track here: if the player already moved past it, skipping again would retire the wrong track.
                if (expectedTrack is not null && !ReferenceEquals(current, expectedTrack))
                {
                    current = null;
                }

                if (current is not null)
                {
                    state.SoundMachineSkipInFlight = true;
                    // Records whether the skip started while paused. Both flags are cleared in the
                    // finally block.
                    state.SoundMachineSkipFromPaused = player.State == PlaybackState.Paused;
                }
            }
        }

        if (current is null || state is null)
        {
            if (alreadySkipping)
            {
                _logger.LogDebug("Player '{Name}' ({Id}) Next ignored: a SoundMachine skip is already in progress", player.Name, id);
            }
            else
            {
                _logger.LogDebug("Player '{Name}' ({Id}) Next ignored: no SoundMachine track playing", player.Name, id);
            }

            return;
        }

        try
        {
            var soundMachine = _soundMachine ?? throw new InvalidOperationException(SoundMachineUnavailableMessage);
            // A server rejection propagates from here. The finally block still clears the flags,
            // and DislikeSoundMachineTrackAsync catches SoundMachineSkipNotAllowedException.
            await soundMachine.SkipAsync(id, current, cancellationToken);
            _logger.LogInformation("Player '{Name}' ({Id}) skipped SoundMachine track '{Track}'", player.Name, id, current.Display);

            // The player may have moved on during the skip; advancing again would step past the new track.
            bool onSameTrack;
            using (_lock.EnterScope())
            {
                // Track identity is compared by reference; a reload with equal data would count as
                // a different track.
                onSameTrack = ReferenceEquals(state.SoundMachineTrack, current);
            }

            if (!onSameTrack)
            {
                _logger.LogDebug("Player '{Name}' ({Id}) moved on during the SoundMachine skip; not advancing again", player.Name, id);
                return;
            }

            await AdvanceTrackAsync(id, cancellationToken);
        }
        finally
        {
            using (_lock.EnterScope())
            {
                state.SoundMachineSkipInFlight = false;
                state.SoundMachineSkipFromPaused = false;
            }
        }
    }

    /// <summary>
    /// Resolves the current SoundMachine song for a like or dislike action.
    /// </summary>
    private SoundMachineTrack RequireCurrentSoundMachineSong(Guid id, out Player player)
    {
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(id, out player))
            {
                throw new InvalidOperationException($"Player with ID {id} not found");
            }

            if (player.Type != SourceType.SoundMachine)
            {
                throw new InvalidOperationException("Not a SoundMachine player");
            }

            SoundMachineTrack? current = _playerStates.TryGetValue(id, out var state) ? state.SoundMachineTrack : null;
            if (current is null || player.State is not (PlaybackState.Playing or PlaybackState.Paused))
            {
                throw new SoundMachineActionUnavailableException(SoundMachineNoSongMessage);
            }

            // Like and dislike apply to songs, not to messages.
            if (current.IsMessage)
            {
                throw new SoundMachineActionUnavailableException(SoundMachineMessagePlayingMessage);
            }

            return current;
        }
    }

    // Like route: toggles the like of the current song and returns the liked state.
    public async Task<bool> ToggleSoundMachineLikeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var current = RequireCurrentSoundMachineSong(id, out var player);

        bool liked = await (_soundMachine ?? throw new InvalidOperationException(SoundMachineUnavailableMessage))
            .ToggleLikeAsync(id, current, cancellationToken);

        bool publish;
        PlaybackState liveState;
        using (_lock.EnterScope())
        {
            // The like result is written only if the same track is still current. A late reply
            // must not mark the next track as liked.
            bool currentStillMatches = _playerStates.TryGetValue(id, out var liveStateObj) &&
                                       ReferenceEquals(liveStateObj.SoundMachineTrack, current);
            if (currentStillMatches)
            {
                player.SoundMachineTrackLiked = liked;
            }

            publish = currentStillMatches;
            liveState = player.State;
        }

        _logger.LogInformation("Player '{Name}' ({Id}) {Action} SoundMachine song '{Track}'",
            player.Name, id, liked ? "liked" : "unliked", current.Display);

        if (publish)
        {
            PublishStateChangeEvent(id, player.Name, liveState, liveState);
        }

        return liked;
    }

    // Dislike route: blocks the track, then skips to the next track unless the server reports the skip limit.
    public async Task<SoundMachineDislikeResult> DislikeSoundMachineTrackAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var current = RequireCurrentSoundMachineSong(id, out var player);

        await (_soundMachine ?? throw new InvalidOperationException(SoundMachineUnavailableMessage))
            .BlockAsync(id, current, cancellationToken);

        _logger.LogInformation("Player '{Name}' ({Id}) disliked SoundMachine song '{Track}'", player.Name, id, current.Display);

        try
        {
            // CancellationToken.None is passed so the skip is not abandoned after the block has
            // already succeeded. The expected track prevents skipping a different song.
            await SkipSoundMachineTrackAsync(id, player, CancellationToken.None, current);
            return new SoundMachineDislikeResult(Blocked: true, Skipped: true);
        }
        catch (SoundMachineSkipNotAllowedException)
        {
            // The disliked song runs to its end untouched.
            _logger.LogInformation("Player '{Name}' ({Id}) disliked song stays until its end: skip limit reached", player.Name, id);
            return new SoundMachineDislikeResult(Blocked: true, Skipped: false);
        }
    }

    // Test seam: sets the current SoundMachine track and stream handle.
    internal void SetCurrentSoundMachineTrack(Guid id, SoundMachineTrack? track, int streamHandle = 0)
    {
        using (_lock.EnterScope())
        {
            if (!_playerStates.TryGetValue(id, out var state))
            {
                return;
            }

            state.SoundMachineTrack = track;
            state.StreamHandle = streamHandle;
        }
    }

    // Test seam: replaces the SoundMachine track load.
    internal Func<Guid, SoundMachineTrack, CancellationToken, Task>? SoundMachineTrackLoadOverride { get; set; }

    // Test seam: overrides whether a channel counts as audible.
    internal Func<int, bool>? ChannelAudibleOverride { get; set; }

    // Requests and loads the next SoundMachine track; a failed load tries the following track, and after that the load is retried in the background.
    private async Task NextSoundMachineTrackAsync(Guid id, Player player, bool wasPlaying, IReadOnlySet<Guid> savedRoutes, int attempt,
        CancellationToken cancellationToken, SoundMachineTrack? preTaken = null)
    {
        var soundMachine = _soundMachine;
        if (soundMachine is null)
        {
            return;
        }

        PlaybackState? standbyFrom = null;

        CancellationTokenSource? standbyCts;
        using (_lock.EnterScope())
        {
            // A pre-taken track keeps the operation only while the player is still playing.
            bool exclusively = _playerStates.TryGetValue(id, out var state) &&
                (preTaken is null || player.State is PlaybackState.Playing or PlaybackState.Buffering);
            standbyCts = exclusively ? BeginSoundMachineOperationLocked(state!, wasPlaying) : null;

            // A pre-taken track that can no longer be played is reported as unplayed.
            if (standbyCts is null && preTaken is not null)
            {
                // The pre-taken track was already taken from the SoundMachine, so it is reported
                // as unplayed here rather than dropped silently.
                ReportUnplayedSoundMachineTrackLocked(id, preTaken);
            }

            // Standby is entered only when a new track is being requested and SoundMachineState is
            // a waiting state.
            standbyFrom = standbyCts is not null && preTaken is null &&
                          IsSoundMachineWaitingState(player.SoundMachineState)
                ? TryEnterSoundMachineStandbyLocked(id)
                : null;
        }

        // Published outside the lock, so event handlers never run while _lock is held.
        PublishSoundMachineStandby(id, player.Name, standbyFrom);

        if (standbyCts is null)
        {
            // Another operation owns the player.
            return;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, standbyCts.Token);
        try
        {
            SoundMachineTrack next;
            if (preTaken is not null)
            {
                next = preTaken;
            }
            else
            {
                // The request is aborted when the operation is cancelled.
                try
                {
                    next = await soundMachine.NextAsync(id, linked.Token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the request quietly; the finally block still ends the
                    // operation.
                    return;
                }
                catch (SoundMachineException ex)
                {
                    _logger.LogWarning("Player '{Name}' ({Id}) SoundMachine next track unavailable: {State} {Reason}",
                        player.Name, id, ex.State, ex.Message);
                    // A SoundMachine failure moves the player to standby with the state the server
                    // reported.
                    EndSoundMachineStandby(id, standbyCts, ex.State);
                    return;
                }
            }

            try
            {
                await LoadSoundMachineTrackAsync(id, player, next, standbyCts, savedRoutes, wasPlaying, linked.Token);
            }
            catch (Exception) when (standbyCts.IsCancellationRequested)
            {
                // Stopped during the load.
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Player '{Name}' ({Id}) failed to load SoundMachine track '{Track}'", player.Name, id, next.Display);

                if (attempt + 1 < 3)
                {
                    // Only try the following track while this operation is still current.
                    bool stillCurrent;
                    using (_lock.EnterScope())
                    {
                        // Checks that a stop or a newer operation has not replaced this one before
                        // another server track is requested.
                        stillCurrent = IsSoundMachineOperationCurrentLocked(id, standbyCts);
                    }
                    if (!stillCurrent)
                    {
                        return;
                    }

                    // The recursive call passes no preTaken, so it requests a new track. It then
                    // begins its own operation, since this one's finally block has not run yet.
                    await NextSoundMachineTrackAsync(id, player, wasPlaying, savedRoutes, attempt + 1, cancellationToken);
                    return;
                }

                // The load is retried in the background while the operation carries on.
                BeginSoundMachineLoadRetry(id, standbyCts, player, wasPlaying, savedRoutes);
            }
        }
        finally
        {
            EndSoundMachineOperation(id, standbyCts);
        }
    }
    #endregion
}
