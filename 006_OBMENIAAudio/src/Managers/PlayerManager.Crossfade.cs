using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ManagedBass;
using ManagedBass.Asio;
using ManagedBass.Mix;
using ManagedBass.Wasapi;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager
    {
        /// <summary>
        /// Starts a crossfade for the given player: resolves and preloads the
        /// next track, waits for the fade point and then ramps the volumes.
        /// </summary>
        internal async Task StartCrossfadeAsync(Guid playerId, int outgoingStream, bool atFadePoint, CancellationToken cancellationToken)
        {
            try
            {
                Player player;
                PlayerState state;
                float crossfadeDuration;
                TaskCompletionSource fadeSignal;
                CancellationToken token;

                lock (_lock)
                {
                    if (!_players.TryGetValue(playerId, out player)) return;
                    if (!_playerStates.TryGetValue(playerId, out state)) return;
                    if (player.State != PlaybackState.Playing) return;
                    // Only one crossfade per outgoing stream: a duplicate trigger, or one for a
                    // stream that was already swapped out, returns here without touching state.
                    if (state.StreamHandle != outgoingStream || state.CrossfadeState != CrossfadeState.None) return;

                    crossfadeDuration = player.CrossfadeDuration;
                    if (crossfadeDuration <= 0f) return;

                    // PreparingNext is the marker that IsCrossfadeCurrentLocked and
                    // TryAbandonCrossfadeLocked check; every later exit path must move it back to
                    // None or on to Fading.
                    state.CrossfadeState = CrossfadeState.PreparingNext;
                    // Cleared so a track end flagged during an earlier preload cannot trigger a
                    // deferred advance for this one.
                    state.TrackEndedDuringPreload = false;

                    // RunContinuationsAsynchronously keeps whoever completes the signal from
                    // running the crossfade continuation inline, possibly while still inside
                    // _lock.
                    fadeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    if (atFadePoint)
                    {
                        // Called at the fade point itself, so the signal starts completed and
                        // later waits on it return at once; otherwise another caller completes it
                        // when the fade window opens.
                        fadeSignal.TrySetResult();
                    }
                    state.CrossfadeFadeSignal = fadeSignal;
                    // A fresh source per crossfade; the token captured below is what every later
                    // wait and the final commit check observe.
                    state.CrossfadeCts = new CancellationTokenSource();
                    token = state.CrossfadeCts.Token;

                    if (atFadePoint)
                    {
                        _logger.LogInformation("Player '{Name}' ({Id}) starting crossfade, duration: {Duration}s",
                            player.Name, playerId, crossfadeDuration);
                    }
                    else
                    {
                        _logger.LogInformation("Player '{Name}' ({Id}) preloading next track for crossfade (duration: {Duration}s)",
                            player.Name, playerId, crossfadeDuration);
                    }
                }

                // Sound-machine players take their own path and never resolve a playlist target
                // here.
                if (player.Type == SourceType.SoundMachine)
                {
                    await PerformCrossfadeSoundMachineAsync(playerId, player, state, outgoingStream, crossfadeDuration, fadeSignal, token);
                    return;
                }

                // The target is resolved before the fade point so a file track can be decoded
                // ahead of time.
                var (nextIndex, nextTrack, _) = await ResolveCrossfadeTargetAsync(player, cancellationToken);
                if (nextTrack is null)
                {
                    await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                    return;
                }

                // Live streams are only opened once the fade point is reached.
                if (nextTrack.IsStream && !await WaitForFadePointAsync(fadeSignal, token))
                    return;

                _logger.LogDebug("Player '{Name}' ({Id}) loading next track for crossfade: {Path}",
                    player.Name, playerId, nextTrack.Path);

                // The fade signal is passed in so URL retries stop once the fade point arrives
                // instead of holding up the fade.
                var nextStreamHandle = await PreloadNextStreamAsync(playerId, nextTrack.Path, null, fadeSignal, token);
                // A zero handle means the load failed or was cancelled; abandoning still runs a
                // deferred advance if the current track already ended.
                if (nextStreamHandle == 0)
                {
                    await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                    return;
                }

                // Cancellation during this wait means a stop or manual skip took over, so only the
                // preloaded handle is freed and the state is left to that path.
                if (!await WaitForFadePointAsync(fadeSignal, token))
                {
                    Bass.StreamFree(nextStreamHandle);
                    return;
                }

                // The target may have changed while preloading (e.g. the primary came back).
                var (fadeIndex, fadeTrack, fadeReturning) = await ResolveCrossfadeTargetAsync(player, cancellationToken);
                if (fadeTrack is null)
                {
                    Bass.StreamFree(nextStreamHandle);
                    await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                    return;
                }

                // Paths compare ordinally, so any difference in case counts as a new target and
                // forces a second preload.
                if (!string.Equals(fadeTrack.Path, nextTrack.Path, StringComparison.Ordinal))
                {
                    _logger.LogInformation("Player '{Name}' ({Id}) next track changed during the preload; loading {Path}",
                        player.Name, playerId, fadeTrack.Path);
                    Bass.StreamFree(nextStreamHandle);

                    nextStreamHandle = await PreloadNextStreamAsync(playerId, fadeTrack.Path, null, fadeSignal, token);
                    if (nextStreamHandle == 0)
                    {
                        await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                        return;
                    }
                }

                // From here on the re-resolved target is the one that gets committed, even when
                // its path matched the first.
                nextTrack = fadeTrack;
                nextIndex = fadeIndex;

                // Returning to the primary records the current playlist index first, so playback
                // can resume there once the primary goes away again.
                if (fadeReturning)
                {
                    var playlist = player.PlaylistId.HasValue
                        ? await _playlistManager.GetByIdAsync(player.PlaylistId.Value, cancellationToken)
                        : null;
                    if (playlist is not null)
                    {
                        _failoverResume.Remember(playerId, playlist.CurrentIndex);
                    }

                    _logger.LogInformation("Player '{Name}' ({Id}) crossfading back to primary stream (index {Index}) — internet online",
                        player.Name, playerId, nextIndex);
                }

                // A length of -1 means the length is unknown (for example a live stream), so the
                // short-track check is skipped.
                var length = Bass.ChannelGetLength(nextStreamHandle, PositionFlags.Bytes);
                if (length != -1)
                {
                    var seconds = Bass.ChannelBytes2Seconds(nextStreamHandle, length);
                    // A track has to outlast the fade by more than a second; with a 5 s fade, a
                    // 6.0 s track is played by direct advance instead.
                    if (seconds <= crossfadeDuration + 1f)
                    {
                        _logger.LogInformation(
                            "Player '{Name}' ({Id}) next track too short to crossfade into ({Seconds:F1}s <= {Threshold:F1}s); falling back to direct advance",
                            player.Name, playerId, seconds, crossfadeDuration + 1f);
                        Bass.StreamFree(nextStreamHandle);
                        // advanceAnyway makes the skip happen even though the outgoing track has
                        // not ended yet.
                        await AbandonCrossfadeAsync(playerId, state, outgoingStream, advanceAnyway: true);
                        return;
                    }
                }

                // The earlier check only rejects values at or below zero; fades under 0.1 s fall
                // back to a plain advance too.
                if (crossfadeDuration < 0.1f)
                {
                    Bass.StreamFree(nextStreamHandle);
                    await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                    return;
                }

                var mixer = GetOrCreateOutputMixer(playerId, state, 48000);
                if (mixer == 0)
                {
                    Bass.StreamFree(nextStreamHandle);
                    await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                    return;
                }

                // The next stream joins the mixer silent so it is not heard before the ramp
                // starts; the ramp raises it from 0.
                Bass.ChannelSetAttribute(nextStreamHandle, ChannelAttribute.Volume, 0f);
                if (!AddStreamToOutputMixer(mixer, nextStreamHandle))
                {
                    _logger.LogError("Player '{Name}' ({Id}) failed to add next stream to mixer: {Error}",
                        player.Name, playerId, Bass.LastError);
                    Bass.StreamFree(nextStreamHandle);
                    await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                    return;
                }

                bool isCurrent;
                // Everything above ran outside the lock, so the plan is checked again before the
                // next stream is published in the state.
                lock (_lock)
                {
                    isCurrent = IsCrossfadeCurrentLocked(player, state, outgoingStream, token);
                    if (isCurrent)
                    {
                        state.NextStreamHandle = nextStreamHandle;
                        state.NextPath = nextTrack.Path;
                        state.NextTrack = nextTrack;
                    }
                }

                // The stream was already added to the mixer, so it has to be removed from it as
                // well as freed.
                if (!isCurrent)
                {
                    BassMix.MixerRemoveChannel(nextStreamHandle);
                    Bass.StreamFree(nextStreamHandle);
                    _logger.LogInformation("Player '{Name}' ({Id}) crossfade abandoned: stopped or paused during the preload",
                        player.Name, playerId);
                    await AbandonCrossfadeAsync(playerId, state, outgoingStream);
                    return;
                }

                await PerformCrossfadeAsync(playerId, crossfadeDuration, nextIndex, token);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Player '{Name}' ({Id}) error during crossfade",
                    _playerNames.GetValueOrDefault(playerId, "?"), playerId);
                // Any exception, including a cancelled fade rethrown by PerformCrossfadeAsync,
                // ends up here.
                await RecoverFromCrossfadeErrorAsync(playerId, outgoingStream);
            }
        }

        /// <summary>
        /// Determines the track the crossfade should fade into: the primary
        /// stream when the player should return to it, otherwise the next
        /// playlist entry (honouring the shuffle order).
        /// </summary>
        private async Task<(int Index, Track? Track, bool ReturningToStream)> ResolveCrossfadeTargetAsync(
            Player player,
            CancellationToken cancellationToken)
        {
            var playlist = player.PlaylistId.HasValue
                ? await _playlistManager.GetByIdAsync(player.PlaylistId.Value, cancellationToken)
                : null;

            if (playlist is null || playlist.Tracks.Count == 0)
                return (-1, null, false);

            if (ShouldReturnToStream(player))
            {
                var streamIndex = FindStreamTrackIndex(playlist);
                // Skipped when the primary is already the current entry, so the fade does not go
                // from the stream into itself.
                if (streamIndex >= 0 && streamIndex != playlist.CurrentIndex)
                    return (streamIndex, playlist.Tracks[streamIndex], true);
            }

            var nextIndex = CalculateNextTrackIndex(playlist);
            if (nextIndex < 0 || nextIndex >= playlist.Tracks.Count)
                return (-1, null, false);

            // In shuffle mode nextIndex is a position in ShuffleOrder and is mapped to a track
            // index; an out-of-range position falls back to direct indexing.
            var track = playlist.Mode == PlaybackMode.Shuffle
                        && playlist.ShuffleOrder != null
                        && nextIndex < playlist.ShuffleOrder.Count
                ? playlist.Tracks[playlist.ShuffleOrder[nextIndex]]
                : playlist.Tracks[nextIndex];

            return (nextIndex, track, false);
        }

        /// <summary>
        /// Loads the next crossfade stream while the current one keeps playing.
        /// URL downloads are retried until they succeed, the fade point is
        /// reached or the crossfade is cancelled.
        /// </summary>
        private async Task<int> PreloadNextStreamAsync(
            Guid playerId,
            string pathOrUrl,
            string? logUrl,
            TaskCompletionSource fadeSignal,
            CancellationToken token)
        {
            // Only http and https paths are retried; a failed local file returns 0 at once.
            var isUrl = pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                        || pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            var attempt = 1;

            while (true)
            {
                // Read on each attempt so a test hook set in the middle of a retry loop takes
                // effect.
                var loadOverride = NextStreamLoadOverride;
                var handle = loadOverride is null
                    ? await LoadNextStreamAsync(pathOrUrl, logUrl)
                    : await loadOverride(pathOrUrl);

                if (handle != 0 || !isUrl)
                    return handle;

                if (token.IsCancellationRequested || fadeSignal.Task.IsCompleted)
                    return 0;

                // Waking on the fade signal cuts the back-off short; the loop then makes one last
                // attempt before the check above returns 0.
                await Task.WhenAny(
                    Task.Delay(CrossfadePreloadRetryDelay, token),
                    fadeSignal.Task);

                // Task.Delay ends cancelled here but WhenAny does not throw, so the token is
                // checked by hand.
                if (token.IsCancellationRequested)
                    return 0;

                _logger.LogWarning(
                    "Player '{Name}' ({Id}) retrying next-track download (attempt {Attempt}): {Url}",
                    _playerNames.GetValueOrDefault(playerId, "?"),
                    playerId,
                    attempt + 1,
                    logUrl ?? pathOrUrl);
                attempt++;
            }
        }

        /// <summary>Test hook: replaces the actual stream load in
        /// <see cref="PreloadNextStreamAsync"/>.</summary>
        internal Func<string, Task<int>>? NextStreamLoadOverride { get; set; }

        /// <summary>
        /// Lädt einen Stream für Crossfade (ohne Auto-Play).
        /// </summary>
        private async Task<int> LoadNextStreamAsync(string pathOrUrl, string? logUrl = null)
        {
            logUrl ??= pathOrUrl;

            var streamTask = Task.Run(() =>
            {
                // Device 0 is the BASS no-sound device; decode streams are played through the
                // mixer rather than a real output.
                Bass.CurrentDevice = 0;

                // NOTE: No BassFlags.AutoFree - crossfade needs stream to stay alive while playing
                int newStream;
                if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // Decode streams are never played directly; they only feed the output mixer.
                    newStream = Bass.CreateStream(pathOrUrl, 0, BassFlags.Decode, null, IntPtr.Zero);
                }
                else
                {
                    newStream = Bass.CreateStream(pathOrUrl, 0, 0, BassFlags.Decode);
                }

                if (newStream == 0)
                {
                    var err = Bass.LastError;
                    _logger.LogError("[ERR] Failed to create decode stream for crossfade: {Path}, BASS Error: {Error} ({ErrorCode})",
                        logUrl, err, (int)err);
                }
                else
                {
                    _logger.LogDebug("[OK] Created decode stream: {Handle} for {Path}", newStream, logUrl);
                }

                return newStream;
            });

            try
            {
                // Example: with NetworkTimeoutMs = 3000 the limit is 3000 * 2 + 5000 = 11000 ms.
                var timeout = TimeSpan.FromMilliseconds(_settings.NetworkTimeoutMs * 2 + 5000);
                return await streamTask.WaitAsync(timeout);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Crossfade preload timed out: {Path}", logUrl);
                // The creation cannot be aborted, so a stream that arrives after the timeout is
                // freed when it finally finishes instead of being left open.
                _ = streamTask.ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully && t.Result != 0) Bass.StreamFree(t.Result);
                }, TaskScheduler.Default);
                return 0;
            }
        }

        /// <summary>
        /// Führt den Crossfade aus (Mixer Volume Upgrade + Final state swap).
        /// </summary>
        private async Task PerformCrossfadeAsync(Guid playerId, float crossfadeDuration, int nextIndex, CancellationToken cancellationToken)
        {
            PlayerState state;
            lock (_lock)
            {
                if (!_playerStates.TryGetValue(playerId, out var s)) return;
                state = s;
                // Fading ends the PreparingNext window, so IsCrossfadeCurrentLocked and
                // abandonment no longer match this crossfade.
                state.CrossfadeState = CrossfadeState.Fading;

                _logger.LogDebug("Player '{Name}' ({Id}) beginning volume fade (Mixer based)",
                    _playerNames.GetValueOrDefault(playerId, "?"), playerId);
            }

            // Duck the configured output device around the fade. The coordinator
            // restores it automatically once the last in-flight crossfade ends.
            _duckingCoordinator?.OnCrossfadeStarted(playerId);

            try
            {
                // ⚠️ TIME-BASED RAMP: Instead of fixed-step iterations (e.g., 20 steps),
                // we calculate the volume based on the elapsed wall-clock time of the ramp. This ensures
                // the crossfade duration exactly matches the configured value regardless of thread delays.
                var loopStartTime = DateTime.UtcNow;
                const int intervalMs = 20;

                while (!cancellationToken.IsCancellationRequested)
                {
                    var elapsed = (DateTime.UtcNow - loopStartTime).TotalSeconds;
                    // Progress is clamped so a late wake-up ends exactly at 0 and 1; for example
                    // 1.5 s into a 3 s fade gives 0.5.
                    var progress = Math.Clamp(elapsed / crossfadeDuration, 0.0, 1.0);
                    
                    // equal-power curve (ET-2)
                    var oldVol = (float)Math.Cos(progress * Math.PI / 2.0);
                    var newVol = (float)Math.Sin(progress * Math.PI / 2.0);

                    // The handles are read from state on every step without the lock; a zero
                    // handle is skipped.
                    if (state.StreamHandle != 0)
                    {
                        ManagedBass.Bass.ChannelSetAttribute(state.StreamHandle, ManagedBass.ChannelAttribute.Volume, oldVol);
                    }
                    if (state.NextStreamHandle != 0)
                    {
                        ManagedBass.Bass.ChannelSetAttribute(state.NextStreamHandle, ManagedBass.ChannelAttribute.Volume, newVol);
                    }

                    if (progress >= 1.0) break;
                    // The delay throws on cancellation, which is caught below and rethrown, so the
                    // swap is skipped.
                    await Task.Delay(intervalMs, cancellationToken);
                }
            }
            catch (TaskCanceledException)
            {
                _logger.LogInformation("[XFADE] Crossfade cancelled");
                throw;
            }
            finally
            {
                // Runs on completion and on cancellation alike, so the duck is always released.
                _duckingCoordinator?.OnCrossfadeCompleted(playerId);
            }

            // 2. Final state change in lock (Swap) - Guarded (⚠️ RC-2 Fix)
            // ⚠️ Wir prüfen NICHT cancellationToken hier, da wir den Swap auch bei Cancel noch
            // ausführen wollen (wenn Position es wünscht). Das wird durch den CTS-Check 
            // in StartCrossfadeAsync bei Manual-Advance bereits gesteuert.

            _playerNames.TryGetValue(playerId, out var displayName);
            _logger.LogDebug("[SWAP] Crossfade complete, finalize swap for '{Name}' ({Id})", displayName, playerId);
            await CompleteCrossfadeAsync(playerId, nextIndex);
        }

        /// <summary>
        /// Ramps the current stream's own volume back up to full over
        /// <paramref name="seconds"/>. Used when a check-triggered crossfade is
        /// abandoned and the primary provider stays in service — without this
        /// the primary would be left muted at zero volume.
        /// </summary>
        private async Task FadeInCurrentStreamAsync(Guid playerId, float seconds, CancellationToken cancellationToken)
        {
            if (seconds <= 0f) return;

            try
            {
                // ⚠️ TIME-BASED RAMP
                var loopStartTime = DateTime.UtcNow;
                const int intervalMs = 20;

                while (!cancellationToken.IsCancellationRequested)
                {
                    int streamHandle;
                    lock (_lock)
                    {
                        if (!_playerStates.TryGetValue(playerId, out var state) || state.StreamHandle == 0)
                            return;

                        streamHandle = state.StreamHandle;
                    }

                    var elapsed = (DateTime.UtcNow - loopStartTime).TotalSeconds;
                    var progress = Math.Clamp(elapsed / seconds, 0.0, 1.0);
                    var volume = (float)Math.Sin(progress * Math.PI / 2.0);
                    
                    ManagedBass.Bass.ChannelSetAttribute(streamHandle, ManagedBass.ChannelAttribute.Volume, volume);

                    if (progress >= 1.0) break;
                    await Task.Delay(intervalMs, cancellationToken);
                }
            }
            catch (TaskCanceledException)
            {
                // Cancelled mid-ramp (player disposed) – the stream is going away anyway.
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Player ({Id}) fade-in interrupted: {Error}", playerId, ex.Message);
            }
        }

        /// <summary>
        /// Crossfade completes with the old stream at ~0 volume and the next
        /// stream at full volume — called from PerformCrossfadeAsync after the
        /// volume ramp finishes. Emits a StateChanged so subscribers (e.g. the
        /// services function panel) can re-evaluate their predicate against
        /// the post-crossfade state instead of latching onto the last
        /// non-crossfade state (<c>None</c>).
        /// </summary>
        private async Task CompleteCrossfadeAsync(Guid playerId, int nextIndex)
        {
            string playerName;
            PlaybackState previousState;
            PlaybackState newState;

            lock (_lock)
            {
                if (!_players.TryGetValue(playerId, out var player)) return;
                if (!_playerStates.TryGetValue(playerId, out var state)) return;
                playerName = player.Name;

                // Swap streams
                ReportSoundMachineProgressLocked(playerId, state);
                if (state.StreamHandle != 0)
                {
                    // The old stream leaves the mixer and loses its syncs before it is freed, so
                    // no callback fires on a freed handle.
                    ManagedBass.Mix.BassMix.MixerRemoveChannel(state.StreamHandle);
                    RemoveTrackEndSyncs(state);
                    RemoveMetadataSyncs(state);
                    ManagedBass.Bass.StreamFree(state.StreamHandle);
                }

                state.StreamHandle = state.NextStreamHandle;
                state.CurrentPath = state.NextPath;
                var nextTrack = state.NextTrack;
                state.NextTrack = null;
                var soundMachineTrack = state.NextSoundMachineTrack;
                state.NextSoundMachineTrack = null;

                // Sound-machine tracks never count as streams, even when their path is a URL.
                state.IsStream = soundMachineTrack is null
                                 && state.CurrentPath is not null
                                 && state.CurrentPath.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                state.NextStreamHandle = 0;
                state.NextPath = null;
                state.CrossfadeState = CrossfadeState.None;
                state.CrossfadeFadeSignal = null;
                state.TrackEndedDuringPreload = false;

                // Reset stall detection state — position went to 0 after swap
                state.StallStartTime = null;
                state.StallSkipLogEmitted = false;
                // -1 can never match a real position, so the first stall check after the swap
                // starts fresh.
                state.LastStallCheckPosition = -1.0;

                // NEU: Duration beim Crossfade-Abschluss aktualisieren
                state.Duration = Core.Domain.ValueObjects.Duration.Zero;
                var len = ManagedBass.Bass.ChannelGetLength(state.StreamHandle, ManagedBass.PositionFlags.Bytes);
                if (len != -1)
                {
                    state.Duration = new Core.Domain.ValueObjects.Duration(ManagedBass.Bass.ChannelBytes2Seconds(state.StreamHandle, len));
                }

                // Propagate stream reconnections to the database
                player.CurrentTrackPath = state.CurrentPath;

                // A null path is treated as empty and so never counts as the primary stream.
                var loadedPath = state.CurrentPath ?? "";
                var isPrimaryStream = soundMachineTrack is null && loadedPath.StartsWith("http", StringComparison.OrdinalIgnoreCase);

                // Primary is preferred (w284+): record whether the now-live
                // stream is the primary so recovery and station-switching can
                // restore the right track. Only meaningful when failover is
                // configured.
                if (player.IsFailoverEnabled)
                {
                    player.IsOnBackup = !isPrimaryStream;
                }

                // NEU (v1.1.0): Update metadata immediately on crossfade anchor swap
                player.StationName = isPrimaryStream ? GetStationName(state.StreamHandle) : null;
                // Playlist title and artist are used only for file tracks; on the primary the
                // stream metadata is used.
                var displayTrack = isPrimaryStream ? null : nextTrack;
                player.CurrentTitle = NullIfBlank(displayTrack?.Title);
                player.CurrentArtist = NullIfBlank(displayTrack?.Artist);
                // The stream's own title wins over the station name; the
                // stream metadata is only the last resort.
                player.CurrentTrack = GetCurrentStreamTitle(state.StreamHandle)
                                      ?? player.StationName
                                      ?? FormatTrackDisplay(displayTrack)
                                      ?? GetStreamMetadata(state.StreamHandle, loadedPath);

                if (soundMachineTrack is not null)
                {
                    state.SoundMachineTrack = soundMachineTrack;
                    ApplySoundMachineMetadata(player, soundMachineTrack);
                }

                // Reset position
                player.Position = Duration.Zero;

                // Register new sync
                RegisterTrackEndSyncs(playerId, state, player);
                // Metadata syncs are only registered for streams; file tracks only get the
                // track-end syncs.
                if (state.IsStream) RegisterMetadataSyncs(playerId, state, player);

                // Calculate new state (Lock requires us to know it for event)
                previousState = player.State;
                newState = StateAfterCrossfade(previousState);
                player.State = newState;
            }

            // Update playlist index in DB (Outside lock as PlaylistManager is async/DB based)
            if (_players.TryGetValue(playerId, out var p) && p.PlaylistId != null)
            {
                var playlist = await _playlistManager.GetByIdAsync(p.PlaylistId.Value, CancellationToken.None);
                if (playlist != null)
                {
                    var previousIndex = playlist.CurrentIndex;
                    // The index is written even if it equals the old one; subscribers get the
                    // previous value to compare.
                    playlist.CurrentIndex = nextIndex;
                    await _playlistManager.UpdateAsync(playlist, CancellationToken.None);

                    PublishPlaylistIndexChanged(playlist, previousIndex);
                }
            }

            // Emit state-change event so OnPlayerStateChanged + web UI snapshot fan out.
            PublishStateChangeEvent(playerId, playerName, previousState, newState);
        }

        /// <summary>
        /// State an anchor swap resolves to: playback that was running stays
        /// running on the new anchor, while pause and ended intents are
        /// respected. A crossfade arriving while paused previously forced the
        /// player to Playing, clobbering a concurrent pause (w846-7).
        /// </summary>
        internal static PlaybackState StateAfterCrossfade(PlaybackState current) =>
            current == PlaybackState.Paused ? PlaybackState.Paused : PlaybackState.Playing;

        /// <summary>
        /// Checks if a crossfade is still the player's current one. Crossfades
        /// run outside the manager lock, so every commit point re-validates:
        /// the player still wants to play, the fade targets the current stream,
        /// and the state transition has not moved on (a stop or a manual skip
        /// in the meantime).
        /// </summary>
        /// <remarks>
        /// Callers hold <c>_lock</c>.
        /// </remarks>
        private static bool IsCrossfadeCurrentLocked(
            Player player,
            PlayerState state,
            int outgoingStream,
            CancellationToken token)
        {
            // Buffering counts as playing so a fade prepared while a stream refills is still
            // committed.
            return player.State is PlaybackState.Playing or PlaybackState.Buffering
                   && !token.IsCancellationRequested
                   && outgoingStream != 0
                   && state.StreamHandle == outgoingStream
                   && state.CrossfadeState == CrossfadeState.PreparingNext;
        }

        /// <summary>
        /// Settles an abandoned crossfade: returns the preload state to
        /// <see cref="CrossfadeState.None"/> and hands back the pending-advance
        /// verdict. Callers hold <c>_lock</c>.
        /// </summary>
        private static bool TryAbandonCrossfadeLocked(
            PlayerState state,
            int outgoingStream,
            bool advanceAnyway)
        {
            // Another path already swapped the stream or moved the state on; that path owns the
            // cleanup, so nothing is reset.
            if (state.StreamHandle != outgoingStream ||
                state.CrossfadeState != CrossfadeState.PreparingNext)
            {
                return false;
            }

            state.CrossfadeState = CrossfadeState.None;
            state.CrossfadeFadeSignal = null;

            var advance = state.TrackEndedDuringPreload;
            state.TrackEndedDuringPreload = false;

            // IsAdvancingTrack blocks a second advance when another path has already started one.
            if (!(advance || advanceAnyway) || state.IsAdvancingTrack)
                return false;

            // The flag is set under the lock so that exactly one caller runs the advance;
            // RunHeldAdvanceAsync takes ownership of it.
            state.IsAdvancingTrack = true;
            return true;
        }

        /// <summary>
        /// Abandons a crossfade that changed its plan after preparation started
        /// (primary back online, track too short, fade cancelled) and — if the
        /// outgoing track already ended during the preload window — runs the
        /// deferred advance instead. <paramref name="advance"/> overrides the
        /// advance action for callers that must not publish the heavy terminal
        /// skip event (the update pipeline).
        /// </summary>
        private async Task<bool> AbandonCrossfadeAsync(
            Guid playerId,
            PlayerState state,
            int outgoingStream,
            bool advanceAnyway = false,
            Func<Task>? advance = null)
        {
            bool doAdvance;
            bool deferred;
            lock (_lock)
            {
                // Captured before the flags are reset: only a track that ended
                // inside the preload window is an actual error.
                deferred = state.TrackEndedDuringPreload &&
                           state.StreamHandle == outgoingStream;

                doAdvance = TryAbandonCrossfadeLocked(state, outgoingStream, advanceAnyway);
            }

            if (!doAdvance)
                return false;

            // Direct advances asked for by the short-track check are expected and so are not
            // logged as warnings.
            if (deferred && !advanceAnyway)
            {
                _logger.LogWarning(
                    "Player '{Name}' ({Id}) could not prepare the next track before the current one ended; advancing directly",
                    _playerNames.GetValueOrDefault(playerId, "?"), playerId);
            }

            await RunHeldAdvanceAsync(playerId, state,
                advance ?? (() => AdvanceTrackAsync(playerId, CancellationToken.None)));

            return true;
        }

        /// <summary>
        /// Last-resort recovery when the crossfade preparation threw
        /// unexpectedly: cleans up, and if the outgoing track already ended
        /// during the preload window, runs the deferred advance.
        /// </summary>
        private async Task RecoverFromCrossfadeErrorAsync(Guid playerId, int outgoingStream)
        {
            PlayerState? state;
            bool doAdvance;
            lock (_lock)
            {
                state = _playerStates.TryGetValue(playerId, out var s) ? s : null;
                // The verdict is taken before CleanupCrossfade resets the crossfade fields.
                doAdvance = state is not null &&
                            state.StreamHandle == outgoingStream &&
                            state.CrossfadeState == CrossfadeState.PreparingNext &&
                            state.TrackEndedDuringPreload;
            }

            CleanupCrossfade(playerId);

            if (!doAdvance || state is null)
                return;

            lock (_lock)
            {
                // Checked again after cleanup because the lock was released in between.
                if (state.StreamHandle != outgoingStream || state.IsAdvancingTrack)
                    return;

                state.IsAdvancingTrack = true;
            }

            await RunHeldAdvanceAsync(playerId, state,
                () => AdvanceTrackAsync(playerId, CancellationToken.None));
        }

        /// <summary>
        /// Waits until the current track enters its fade-out window. Returns
        /// false if the crossfade was cancelled first (the track ended or a
        /// manual skip took over).
        /// </summary>
        private static async Task<bool> WaitForFadePointAsync(
            TaskCompletionSource fadeSignal,
            CancellationToken token)
        {
            try
            {
                // WaitAsync only cancels the wait; the signal itself stays pending for other
                // waiters.
                await fadeSignal.Task.WaitAsync(token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
