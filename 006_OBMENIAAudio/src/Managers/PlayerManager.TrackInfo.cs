/*
 * Refreshes every player's position, playback state and now-playing text on each periodic tick,
 * and supplies the playlist-index and metadata helpers used when tracks change.
 * UpdatePositionsAsync walks all players under the shared `_lock`. It polls process-capture window
 * titles at most once per second per player, reads each BASS channel's position and activity, and
 * maps them onto the player's state. It also detects track ends and stalls and starts track
 * advances on background tasks that clear `IsAdvancingTrack` when done. Title-change events and
 * lost-capture teardown are collected during the walk and run only after the lock is released. The
 * remaining helpers derive display text from ICY, HTTP, META or OGG tags, playlist tracks or file
 * names, and step playlist indices by playback mode.
 */
using System.Diagnostics;
using OBMENIA.Audio.Capture.ProcessLoopback;
using ManagedBass;
using ManagedBass.Mix;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using Microsoft.Extensions.Logging;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;
namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager {
    /// <summary>
    /// Does all of its work synchronously and returns an already completed task, so awaiting it
    /// never yields, and the cancellation token is not consulted.
    /// </summary>
    public Task UpdatePositionsAsync(CancellationToken cancellationToken = default) {
        // Allocated only when a window title actually changes; each entry carries the player's
        // current state so the later event can report an unchanged state together with the new
        // title.
        List<(Guid Id, string Name, PlaybackState State)>? stateChangedPlayers = null;
        // Collects process captures whose target process is gone; they are handled after the loop
        // because HandleLostProcessCapture removes the entries and disposes the capture handle.
        List<Guid>? lostProcessIds = null;
        lock (_lock) {
            foreach (var (id, player) in _players) {
                // Title polling applies only to process-loopback players that still have a capture
                // handle, a state entry and a process name; a player lacking any of these skips
                // straight to the channel checks.
                if (player.Type == SourceType.ProcessLoopback
                    && _processLoopbackHandles.TryGetValue(id, out var processHandle)
                    && _playerStates.TryGetValue(id, out var titleState)
                    && !string.IsNullOrEmpty(player.ProcessName)) {
                    // Throttles to one poll per second per player. The timestamp is stored before
                    // the liveness check and title lookup, so a slow or failing lookup is still
                    // not retried until a full second has passed.
                    if ((DateTime.UtcNow - titleState.LastWindowTitlePoll).TotalMilliseconds >= 1000) {
                        titleState.LastWindowTitlePoll = DateTime.UtcNow;
                        // A lost capture only records the id here; the title is not resolved for
                        // that player on this tick.
                        if (Capture.ProcessLoopback.ProcessCaptureLiveness.IsCaptureLost(
                                processHandle.AttachedPid)) {
                            (lostProcessIds ??= new List<Guid>()).Add(id);
                        } else {
                            // The resolved title becomes null when no matching process has a
                            // window title or when the title merely repeats the executable name.
                            var newTitle = NormalizeWindowTitle(
                                ResolveLiveWindowTitle(player.ProcessName, processHandle.AttachedPid),
                                player.ProcessName);
                            // Ordinal, case-sensitive comparison: a change in letter case alone
                            // still counts as a new title, while null against null raises no
                            // event.
                            if (!string.Equals(newTitle, player.CurrentTrack, StringComparison.Ordinal)) {
                                player.CurrentTrack = newTitle;
                                (stateChangedPlayers ??= new List<(Guid, string, PlaybackState)>()).Add(
                                    (id, player.Name, player.State));
                            }
                        }
                    }
                }

                // A zero StreamHandle means there is no BASS channel to query; lost captures set
                // it to zero, so they drop out of every check below.
                if (_playerStates.TryGetValue(id, out var state) && state.StreamHandle != 0) {
                    var posBytes = Bass.ChannelGetPosition(state.StreamHandle);
                    // BASS returns -1 when the position cannot be read; in that case the last
                    // known Position is kept rather than being reset.
                    if (posBytes != -1) {
                        var posSeconds = Bass.ChannelBytes2Seconds(state.StreamHandle, posBytes);
                        player.Position = new Duration(posSeconds);
                    }

                    var bassState = Bass.ChannelIsActive(state.StreamHandle);
                    // Any state other than Stopped clears the end marker, so the grace timer below
                    // starts fresh the next time the channel stops.
                    if (bassState != ManagedBass.PlaybackState.Stopped) {
                        state.TrackEndedSeenAt = null;
                    }

                    // Players in Error keep their state untouched; only their position is
                    // refreshed above.
                    if (player.State != PlaybackState.Error) {
                        // A stop counts as a handled track end only when a crossfade or an advance
                        // already owns the transition and the player still believes it is Playing
                        // or Buffering; a stop under any other conditions falls through to the
                        // plain Stopped mapping below.
                        var trackEndedSeen = bassState == ManagedBass.PlaybackState.Stopped
                                             && (state.CrossfadeState != CrossfadeState.None
                                                 || state.IsAdvancingTrack)
                                             && player.State is PlaybackState.Playing or PlaybackState.Buffering;

                        if (trackEndedSeen) {
                            // The reported old state is written as Playing because, at this point,
                            // the player is Playing or Buffering and the Buffering case is
                            // excluded. During Fading, the outgoing player keeps its visible
                            // state.
                            if (player.State != PlaybackState.Buffering
                                && state.CrossfadeState != CrossfadeState.Fading) {
                                player.State = PlaybackState.Buffering;
                                PublishStateChangeEvent(
                                    id,
                                    player.Name,
                                    PlaybackState.Playing,
                                    PlaybackState.Buffering);
                            }

                            // Marks the first tick on which the end was seen; the ??= keeps that
                            // original time across later ticks.
                            state.TrackEndedSeenAt ??= DateTime.UtcNow;
                            // The grace period grows with the network timeout and the crossfade
                            // length. For example, NetworkTimeoutMs 10000 and CrossfadeDuration 5
                            // give 25000 ms plus 35 s, a 60 s wait.
                            var trackEndedGrace = TimeSpan.FromMilliseconds(_settings.NetworkTimeoutMs * 2 + 5000)
                                                  + TimeSpan.FromSeconds(player.CrossfadeDuration + 30);
                            // Only a crossfade stuck in PreparingNext triggers the fallback; other
                            // crossfade states and plain advances simply wait on later ticks.
                            if (state.CrossfadeState == CrossfadeState.PreparingNext
                                && DateTime.UtcNow - state.TrackEndedSeenAt.Value > trackEndedGrace) {
                                _logger.LogError(
                                    "Player '{Name}' ({Id}) crossfade still preparing {Seconds:F0}s after the track ended; advancing directly",
                                    player.Name,
                                    id,
                                    (DateTime.UtcNow - state.TrackEndedSeenAt.Value).TotalSeconds);
                                // The crossfade is torn down first, and the advance is started
                                // only if none is already running. Setting IsAdvancingTrack under
                                // the lock stops later ticks from launching a second advance.
                                CleanupCrossfadeLocked(id, state);
                                if (!state.IsAdvancingTrack) {
                                    state.IsAdvancingTrack = true;
                                    // The id and state are copied into locals so the background
                                    // lambda keeps this iteration's values.
                                    var capturedId = id;
                                    var capturedState = state;
                                    _ = Task.Run(() => RunHeldAdvanceAsync(
                                        capturedId,
                                        capturedState,
                                        () => AdvanceTrackAsync(capturedId)));
                                }
                            }

                            // Skips the Stopped, Stalled and Playing mappings, so the player is
                            // not shown as Stopped while the handoff is still in progress.
                            continue;
                        }

                        // Reached only when no crossfade or advance owns the stop, so the stop is
                        // treated as a real end and the player becomes Stopped.
                        if (bassState == ManagedBass.PlaybackState.Stopped) {
                            if (player.State != PlaybackState.Stopped) {
                                var oldPlayerState = player.State;
                                player.State = PlaybackState.Stopped;
                                PublishStateChangeEvent(id, player.Name, oldPlayerState, PlaybackState.Stopped);
                            }
                            continue;
                        }
                        // BASS reports Stalled when a stream runs out of buffered data; the player
                        // is shown as Buffering while it waits.
                        if (bassState == ManagedBass.PlaybackState.Stalled) {
                            if (player.State != PlaybackState.Buffering) {
                                var oldPlayerState = player.State;
                                player.State = PlaybackState.Buffering;
                                PublishStateChangeEvent(id, player.Name, oldPlayerState, PlaybackState.Buffering);
                            }

                            // Stream stall-skip: when BASS reports Stalled for longer than
                            // StreamStallSkipSeconds, advance to the next track. Only fires when
                            // the setting is on, no other advance or crossfade is in progress,
                            // and the last stop reason allows it.
                            if (_settings.StreamStallSkipEnabled
                                && state.IsStream
                                && _settings.StreamStallSkipSeconds > 0) {
                                // The first stalled tick starts the timer and resets the log flag;
                                // later ticks keep the original start time.
                                if (state.StallStartTime == null) {
                                    state.StallStartTime = DateTime.UtcNow;
                                    state.StallSkipLogEmitted = false;
                                    _logger.LogInformation(
                                        "Player '{Name}' ({Id}) [StallSkip] stream stall detected (BASS Stalled), waiting for {Threshold}s threshold",
                                        player.Name,
                                        id,
                                        _settings.StreamStallSkipSeconds);
                                }
                                // For example, with StreamStallSkipSeconds at 10 and a stall that
                                // began 10.2 s ago, 10.2 >= 10, so the skip fires on this tick if
                                // no advance or crossfade is active.
                                var stallDuration = (DateTime.UtcNow - state.StallStartTime.Value).TotalSeconds;
                                if (stallDuration >= _settings.StreamStallSkipSeconds
                                    && !state.IsAdvancingTrack
                                    && state.CrossfadeState == CrossfadeState.None
                                    && MayStallSkip(player.LastStopReason)) {
                                    // The flag and timer are reset under the lock before the task
                                    // starts, so following ticks neither re-trigger nor measure
                                    // this stall again.
                                    state.IsAdvancingTrack = true;
                                    state.StallStartTime = null;
                                    state.StallSkipLogEmitted = false;
                                    var capturedId = id;
                                    var capturedName = player.Name;
                                    var capturedDuration = stallDuration;
                                    _logger.LogWarning(
                                        "Player '{Name}' ({Id}) [StallSkip] stream stalled for {Duration:F1}s, skipping to next track",
                                        player.Name,
                                        id,
                                        capturedDuration);
                                    // Runs the advance off the lock. Failures are only logged, and
                                    // the finally block always clears IsAdvancingTrack, provided
                                    // the player's state still exists.
                                    _ = Task.Run(async () => {
                                        try {
                                            await AdvanceTrackAsync(capturedId);
                                            _logger.LogInformation(
                                                "Player '{Name}' ({Id}) [StallSkip] successfully advanced to next track after stall",
                                                capturedName,
                                                capturedId);
                                        } catch (Exception ex) {
                                            _logger.LogError(
                                                ex,
                                                "Player '{Name}' ({Id}) [StallSkip] failed to skip after stall",
                                                capturedName,
                                                capturedId);
                                        } finally {
                                            // Taken again here because the background task runs
                                            // outside the tick's lock and shares `_playerStates`
                                            // with it.
                                            lock (_lock) {
                                                if (_playerStates.TryGetValue(capturedId, out var s)) {
                                                    s.IsAdvancingTrack = false;
                                                }
                                            }
                                        }
                                    });
                                }
                            }

                            // The Stalled case ends here, so the position-stall logic below never
                            // runs while BASS itself reports a stall.
                            continue;
                        }
                        // Only Playing channels reach the recovery and silent-stall checks; other
                        // BASS states such as Paused change nothing here.
                        if (bassState == ManagedBass.PlaybackState.Playing) {
                            // Leaving Buffering clears every stall marker, including the position
                            // baseline, so stall timing restarts from scratch.
                            if (player.State == PlaybackState.Buffering) {
                                // Stream resumed from a recent stall before the skip threshold.
                                if (state.StallStartTime != null) {
                                    var stallResumedAfter = (DateTime.UtcNow - state.StallStartTime.Value).TotalSeconds;
                                    // Stalls shorter than one second resolve silently; only longer
                                    // ones are logged as self-recovered.
                                    if (stallResumedAfter >= 1.0) {
                                        _logger.LogInformation(
                                            "Player '{Name}' ({Id}) [StallSkip] stream self-recovered from BASS stall after {Duration:F1}s",
                                            player.Name,
                                            id,
                                            stallResumedAfter);
                                    }
                                }

                                state.StallStartTime = null;
                                state.StallSkipLogEmitted = false;
                                // The -1.0 sentinel means "no baseline yet". The next tick records
                                // a fresh position before any stuck comparison is made.
                                state.LastStallCheckPosition = -1.0;
                                var oldPlayerState = player.State;
                                player.State = PlaybackState.Playing;
                                PublishStateChangeEvent(id, player.Name, oldPlayerState, PlaybackState.Playing);
                            }

                            // Position-stall detection for streams: BASS can report Playing
                            // while the position counter has stopped advancing. If the
                            // position hasn't moved for StreamStallSkipSeconds, treat it as
                            // a silent stall and skip.
                            if (_settings.StreamStallSkipEnabled
                                && state.IsStream
                                && _settings.StreamStallSkipSeconds > 0
                                && player.State == PlaybackState.Playing) {
                                // Uses the position read above on this same tick, so the
                                // comparison reflects the channel's latest counter.
                                var currentPositionSeconds = player.Position.TotalSeconds;
                                // Movement under 0.1 s counts as stuck. For example, a baseline of
                                // 42.03 and a current position of 42.05 differ by 0.02, so the
                                // timer runs. A negative baseline always takes the else branch and
                                // becomes the new baseline.
                                if (state.LastStallCheckPosition >= 0
                                    && Math.Abs(currentPositionSeconds - state.LastStallCheckPosition) < 0.1) {
                                    // Position hasn't moved since last tick — potential
                                    // silent stall. Start/continue timing.
                                    state.StallStartTime ??= DateTime.UtcNow;
                                    // Measured from the first tick on which the position stopped
                                    // moving, because the baseline is not updated while the
                                    // position stays stuck.
                                    var stallDuration = (DateTime.UtcNow - state.StallStartTime.Value).TotalSeconds;
                                    // Logs once per stuck episode, after the position has been
                                    // frozen for at least one second.
                                    if (stallDuration >= 1.0 && !state.StallSkipLogEmitted) {
                                        state.StallSkipLogEmitted = true;
                                        _logger.LogInformation(
                                            "Player '{Name}' ({Id}) [StallSkip] stream position stuck at {Position:F1}s while BASS reports Playing, waiting for {Threshold}s threshold",
                                            player.Name,
                                            id,
                                            currentPositionSeconds,
                                            _settings.StreamStallSkipSeconds);
                                    }
                                    // Uses the same skip conditions as the Stalled path: threshold
                                    // reached, no advance or crossfade active, and a last stop
                                    // reason that permits skipping.
                                    if (stallDuration >= _settings.StreamStallSkipSeconds
                                        && !state.IsAdvancingTrack
                                        && state.CrossfadeState == CrossfadeState.None
                                        && MayStallSkip(player.LastStopReason)) {
                                        state.IsAdvancingTrack = true;
                                        state.StallStartTime = null;
                                        state.StallSkipLogEmitted = false;
                                        // Clearing the baseline makes the next track start stall
                                        // timing from a new position instead of this stuck one.
                                        state.LastStallCheckPosition = -1.0;
                                        var capturedId = id;
                                        var capturedName = player.Name;
                                        var capturedDuration = stallDuration;
                                        _logger.LogWarning(
                                            "Player '{Name}' ({Id}) [StallSkip] stream position stuck for {Duration:F1}s at {Position:F1}s, skipping to next track",
                                            player.Name,
                                            id,
                                            capturedDuration,
                                            currentPositionSeconds);
                                        // Same background pattern as the Stalled skip: it logs the
                                        // outcome and always releases IsAdvancingTrack under the
                                        // lock.
                                        _ = Task.Run(async () => {
                                            try {
                                                await AdvanceTrackAsync(capturedId);
                                                _logger.LogInformation(
                                                    "Player '{Name}' ({Id}) [StallSkip] successfully advanced to next track after position stuck",
                                                    capturedName,
                                                    capturedId);
                                            } catch (Exception ex) {
                                                _logger.LogError(
                                                    ex,
                                                    "Player '{Name}' ({Id}) [StallSkip] failed to skip after position stuck",
                                                    capturedName,
                                                    capturedId);
                                            } finally {
                                                lock (_lock) {
                                                    if (_playerStates.TryGetValue(capturedId, out var s)) {
                                                        s.IsAdvancingTrack = false;
                                                    }
                                                }
                                            }
                                        });
                                    }
                                } else {
                                    // The position moved. A resumption is logged only if the stuck
                                    // message was logged earlier; the start time is always set in
                                    // that case.
                                    if (state.StallSkipLogEmitted) {
                                        var resumedDuration =
                                            (DateTime.UtcNow - state.StallStartTime.GetValueOrDefault()).TotalSeconds;
                                        _logger.LogInformation(
                                            "Player '{Name}' ({Id}) [StallSkip] stream position resumed at {Position:F1}s after {Duration:F1}s stuck",
                                            player.Name,
                                            id,
                                            currentPositionSeconds,
                                            resumedDuration);
                                    }
                                    state.StallStartTime = null;
                                    state.StallSkipLogEmitted = false;
                                    // The baseline advances only when the position moves, so a
                                    // frozen counter keeps comparing against the value it first
                                    // froze at.
                                    state.LastStallCheckPosition = currentPositionSeconds;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Raised after the lock is released, with the old and new state equal; the event tells
        // listeners about a title change, not a state change.
        if (stateChangedPlayers != null) {
            foreach (var (id, name, playerState) in stateChangedPlayers) {
                PublishStateChangeEvent(id, name, playerState, playerState);
            }
        }

        // Each lost capture takes the lock again on its own inside the handler.
        if (lostProcessIds != null) {
            foreach (var lostId in lostProcessIds)
                HandleLostProcessCapture(lostId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles a capture whose target process has exited: tears the capture down,
    /// marks the player's process as not found and re-registers the executable
    /// name with the watcher so a restarted process gets captured again.
    /// </summary>
    private void HandleLostProcessCapture(Guid id) {
        // These locals carry data out of the first lock so the disposal and logging that follow
        // can run without holding it.
        Player player;
        OBMENIA.Core.Abstractions.IProcessCaptureHandle? handle;
        int pushStream;
        PlayerState? state;
        // Removing the handle claims the teardown: a second call for the same id finds no handle
        // and returns, so each lost capture is torn down once.
        lock (_lock) {
            if (!_players.TryGetValue(id, out player!)) return;
            if (!_processLoopbackHandles.Remove(id, out handle)) return;
            // When no push stream is registered, pushStream is left at zero and the mixer removal
            // below is skipped.
            _inputPushStreams.Remove(id, out pushStream);
            _playerStates.TryGetValue(id, out state);
        }

        _logger.LogInformation(
            "Player '{Name}' ({Id}) lost capture target '{Exe}' (pid {Pid} exited); awaiting restart",
            player.Name, id, player.ProcessName, handle?.AttachedPid);

        // The handle is disposed outside the lock. A failure is logged and the teardown carries
        // on, so the player still reaches the Lost state.
        try {
            handle?.Dispose();
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Error disposing lost capture handle for player {Id}", id);
        }

        // The push stream is detached from the mixer before the mixer is freed, and the handle
        // fields are then zeroed so the position tick stops querying the freed channels.
        lock (_lock) {
            if (state != null) {
                if (state.OutputMixerHandle != 0) {
                    if (pushStream != 0) BassMix.MixerRemoveChannel(pushStream);
                    Bass.StreamFree(state.OutputMixerHandle);
                    state.OutputMixerHandle = 0;
                }
                state.StreamHandle = 0;
            }
            // Clearing the title stops the player from showing the last window title of a process
            // that no longer exists.
            player.CurrentTrack = null;
        }

        // Set after the BASS handles are released, so the player is marked Lost only once it holds
        // no channels.
        UpdateProcessAttachmentState(id, player, ProcessAttachmentState.Lost);

        if (!string.IsNullOrEmpty(player.ProcessName)) {
            // The callback is installed before registering, so a restarted process with this
            // executable name triggers a new attach attempt for the player id the watcher passes
            // in.
            _sessionWatcher?.SetCallback((playerId, _) => RetryProcessLoopbackAttachAsync(playerId));
            _sessionWatcher?.Register(id, player.ProcessName);
        }
    }

    /// <summary>
    /// Resolves the main window title of a captured process, preferring the
    /// attached PID and falling back to any process with the same executable name.
    /// </summary>
    private static string? ResolveLiveWindowTitle(string exeName, uint attachedPid) {
        // Blank executable names give null straight away, without touching the process list.
        if (string.IsNullOrWhiteSpace(exeName)) return null;

        // Prefer the exact PID we attached to.
        if (attachedPid > 0) {
            try {
                // The unsigned PID is cast to int as Process.GetProcessById expects; a PID that no
                // longer exists throws, and that is caught below.
                using var attached = Process.GetProcessById((int)attachedPid);
                if (!string.IsNullOrWhiteSpace(attached.MainWindowTitle)) {
                    return attached.MainWindowTitle;
                }
            } catch {
                // PID exited — fall through to name-based lookup.
            }
        }

        // The .exe suffix is stripped because GetProcessesByName matches names without an
        // extension; for example, "app.exe" is looked up as "app".
        var name = exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? exeName[..^4] : exeName;

        Process[]? candidates;
        try {
            // A failed enumeration gives null rather than throwing into the tick.
            candidates = Process.GetProcessesByName(name);
        } catch {
            return null;
        }

        // The first candidate with a non-blank title wins; the order of the returned processes is
        // not defined here.
        try {
            foreach (var process in candidates) {
                try {
                    if (!string.IsNullOrWhiteSpace(process.MainWindowTitle)) {
                        return process.MainWindowTitle;
                    }
                } catch {
                    // Process not accessible or exited — try the next one.
                }
            }
        } finally {
            // Every candidate is disposed, including the one whose title was returned; the string
            // has already been read by then.
            foreach (var process in candidates) process.Dispose();
        }

        return null;
    }

    /// <summary>
    /// Drops window titles that just restate the application's own name so the
    /// now-playing title field stays empty instead of repeating it.
    /// </summary>
    private static string? NormalizeWindowTitle(string? title, string exeName) {
        // Blank or missing titles become null, which lets the caller treat "no window title" and
        // "unchanged null" the same way.
        if (string.IsNullOrWhiteSpace(title)) return null;
        var name = exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? exeName[..^4] : exeName;
        var trimmed = title.Trim();
        // Case-insensitive match against the bare executable name: a title of "App" for "app.exe"
        // yields null.
        if (string.Equals(trimmed, name, StringComparison.OrdinalIgnoreCase)) return null;
        if (trimmed.StartsWith(name + " - ", StringComparison.OrdinalIgnoreCase)
            && trimmed.Length == name.Length + 3) return null;
        return trimmed;
    }

    /// <summary>
    /// Reads under the lock. An unknown player gives null, as does a player whose stored Duration
    /// is itself null.
    /// </summary>
    public Task<Duration?> GetDurationAsync(Guid id, CancellationToken cancellationToken = default) {
        lock (_lock) {
            return _playerStates.TryGetValue(id, out var state)
                ? Task.FromResult<Duration?>(state.Duration)
                : Task.FromResult<Duration?>(null);
        }
    }

    /// <summary>
    /// Calculates the next track index based on playlist playback mode.
    /// </summary>
    private int CalculateNextTrackIndex(Playlist playlist) {
        // A return value of -1 means there is no next track and playback should complete.
        var currentIndex = playlist.CurrentIndex;
        var trackCount = playlist.Tracks.Count;

        switch (playlist.Mode) {
            // Index 4 in a five-track list gives -1; a current index of -1 also gives -1, so a
            // playlist that has not started does not begin here.
            case PlaybackMode.Sequential:
                // Normal sequential playback - advances to next track, completes at end
                return currentIndex == -1 ? -1 : (currentIndex + 1 >= trackCount ? -1 : currentIndex + 1);

            case PlaybackMode.RepeatOne:
                // Repeat current track - stay on same index
                return currentIndex;

            // Wraps to the start: index 4 of 5 gives 0, and a current index of -1 gives 0.
            case PlaybackMode.RepeatAll:
                // Circular loop through all tracks
                return (currentIndex + 1) % trackCount;

            case PlaybackMode.StopAfterCurrent:
                // Stop after current track finishes - no next track
                return -1;

            // When the stored order is missing or its length no longer matches the track count, a
            // new random permutation of 0 to trackCount-1 is built and the position restarts at 0;
            // otherwise the position steps and wraps like RepeatAll.
            case PlaybackMode.Shuffle:
                // Playlist-level shuffle using shuffle order array
                if (playlist.ShuffleOrder == null || playlist.ShuffleOrder.Count != trackCount) {
                    // Generate shuffle order by sorting on random keys
                    var random = new Random();
                    playlist.ShuffleOrder = Enumerable.Range(0, trackCount)
                        .OrderBy(_ => random.Next())
                        .ToList();
                    return 0; // Start with first shuffled track
                }

                // Continue with existing shuffle order (sequential through the shuffled array)
                return (currentIndex + 1) % trackCount;

            // Unlike Sequential, a current index of -1 here gives 0, so an unstarted playlist
            // begins at its first track.
            default:
                // Default to sequential with completion
                return currentIndex + 1 >= trackCount ? -1 : currentIndex + 1;
        }
    }

    /// <summary>
    /// Calculates the previous track index based on playlist playback mode.
    /// </summary>
    private int CalculatePreviousTrackIndex(Playlist playlist) {
        // Every mode uses the same rule: step back one and wrap to the last track below zero.
        // Index 0 of 5 gives 4, and a current index of -1 also gives 4.
        var currentIndex = playlist.CurrentIndex;
        var trackCount = playlist.Tracks.Count;

        switch (playlist.Mode) {
            case PlaybackMode.Sequential:
            case PlaybackMode.RepeatOne:
            case PlaybackMode.StopAfterCurrent:
                // Sequential with wrap-around to end
                return currentIndex - 1 < 0 ? trackCount - 1 : currentIndex - 1;

            case PlaybackMode.RepeatAll:
                // Circular loop with wrap-around
                return currentIndex - 1 < 0 ? trackCount - 1 : currentIndex - 1;

            case PlaybackMode.Shuffle:
                // Shuffle with wrap-around
                return currentIndex - 1 < 0 ? trackCount - 1 : currentIndex - 1;

            default:
                // Default: sequential with wrap-around
                return currentIndex - 1 < 0 ? trackCount - 1 : currentIndex - 1;
        }
    }

    /// <summary>
    /// Looks for an icy-name entry in the ICY tags first, then in the HTTP headers; Substring(9)
    /// drops the nine-character "icy-name:" prefix. Blank names are skipped, and any failure is
    /// logged and yields null.
    /// </summary>
    private string? GetStationName(int streamHandle) {
        try {
            // TAG_ICY with icy-name — Shoutcast/Icecast broadcaster tag
            var metaPtr = Bass.ChannelGetTags(streamHandle, TagType.ICY);
            if (metaPtr != IntPtr.Zero) {
                // Each extracted tag string is tested in order, and the first non-blank station
                // name is returned.
                var tags = ExtractMultiStringAnsi(metaPtr);
                foreach (var tag in tags) {
                    if (tag.StartsWith("icy-name:", StringComparison.OrdinalIgnoreCase)) {
                        var name = tag.Substring(9).Trim();
                        if (!string.IsNullOrWhiteSpace(name)) {
                            _logger.LogDebug("Found ICY station name: {Name}", name);
                            return name;
                        }
                    }
                }
            }

            // TAG_HTTP fallback
            var httpPtr = Bass.ChannelGetTags(streamHandle, TagType.HTTP);
            // HTTP tags are consulted only when the ICY tags are absent or hold no usable name.
            if (httpPtr != IntPtr.Zero) {
                var tags = ExtractMultiStringAnsi(httpPtr);
                foreach (var tag in tags) {
                    if (tag.StartsWith("icy-name:", StringComparison.OrdinalIgnoreCase)) {
                        var name = tag.Substring(9).Trim();
                        if (!string.IsNullOrWhiteSpace(name)) {
                            _logger.LogDebug("Found HTTP station name: {Name}", name);
                            return name;
                        }
                    }
                }
            }
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to extract station name from stream");
        }
        return null;
    }

    /// <summary>
    /// Prefers the META StreamTitle and falls back to OGG comment tags; any exception is logged and
    /// results in null.
    /// </summary>
    private string? GetCurrentStreamTitle(int streamHandle) {
        try {
            // TAG_META StreamTitle — standard Shoutcast/Icecast now-playing format
            var metaPtr = Bass.ChannelGetTags(streamHandle, TagType.META);
            if (metaPtr != IntPtr.Zero) {
                // The raw META text must be non-empty and must yield a non-blank parsed title, or
                // the OGG tags are tried next.
                string? raw = DecodeStreamText(metaPtr);
                if (!string.IsNullOrEmpty(raw)) {
                    var title = ParseStreamTitle(raw);
                    if (!string.IsNullOrWhiteSpace(title)) {
                        _logger.LogDebug("Found META StreamTitle: {Title}", title);
                        return title;
                    }
                }
            }

            // TAG_OGG ARTIST=/TITLE= — present on OGG radio streams
            var oggPtr = Bass.ChannelGetTags(streamHandle, TagType.OGG);
            if (oggPtr != IntPtr.Zero) {
                // OGG tags are read as UTF-8; if a tag repeats, the last TITLE= or ARTIST= value
                // wins, with the prefix lengths 6 and 7 removed.
                var tags = ExtractMultiStringUtf8(oggPtr);
                string? title = null, artist = null;
                foreach (var tag in tags) {
                    if (tag.StartsWith("TITLE=", StringComparison.OrdinalIgnoreCase))
                        title = tag.Substring(6).Trim();
                    else if (tag.StartsWith("ARTIST=", StringComparison.OrdinalIgnoreCase))
                        artist = tag.Substring(7).Trim();
                }
                // A title is required; an artist alone produces nothing. Artist "A" and title "B"
                // give "A - B".
                if (!string.IsNullOrWhiteSpace(title)) {
                    var metadata = !string.IsNullOrWhiteSpace(artist)
                        ? artist + " - " + title
                        : title;
                    _logger.LogDebug("Found OGG metadata: {Title}", metadata);
                    return metadata;
                }
            }
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to extract current stream title");
        }
        return null;
    }

    /// <summary>
    /// The player's playlist id is read under the lock, but the playlist itself is fetched outside
    /// it, since that call is awaited.
    /// </summary>
    private async Task<Track?> FindPlaylistTrackAsync(
        Guid id, string pathOrUrl, CancellationToken cancellationToken) {
        Guid? playlistId;
        lock (_lock) {
            playlistId = _players.TryGetValue(id, out var p) ? p.PlaylistId : null;
        }
        if (!playlistId.HasValue) return null;

        try {
            var playlist = await _playlistManager.GetByIdAsync(playlistId.Value, cancellationToken);
            if (playlist == null) return null;

            var current = playlist.GetCurrentTrack();
            // The current track is checked first, so a path that appears several times in the
            // playlist resolves to the entry that is actually playing.
            if (current != null && PlaylistContinuesCurrentTrack(current.Path, pathOrUrl))
                return current;

            return playlist.Tracks.FirstOrDefault(t => PlaylistContinuesCurrentTrack(t.Path, pathOrUrl));
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _logger.LogDebug(ex, "Player {Id} could not resolve playlist metadata for {Path}", id, pathOrUrl);
            return null;
        }
    }

    /// <summary>
    /// Returns null unless the track has a non-blank title. Artist " A " and title "B" give "A -
    /// B", because both parts are trimmed.
    /// </summary>
    private static string? FormatTrackDisplay(Track? track) {
        if (track == null) return null;

        var title = NullIfBlank(track.Title);
        if (title == null) return null;

        var artist = NullIfBlank(track.Artist);
        return artist == null ? title : artist + " - " + title;
    }

    /// <summary>
    /// Whitespace-only strings become null, and other strings are trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Clears all three title fields together, so no stale artist or title outlives the track text.
    /// </summary>
    private static void ClearTrackTitle(Player player) {
        player.CurrentTrack = null;
        player.CurrentTitle = null;
        player.CurrentArtist = null;
    }

    /// <summary>
    /// Any path starting with "http", which includes "https", is treated as a radio stream: the
    /// current title wins, then the station name, and otherwise the result is null.
    /// </summary>
    private string? GetStreamMetadata(int streamHandle, string pathOrUrl) {
        if (pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
            // Radio stream: try current StreamTitle first, then station name
            var title = GetCurrentStreamTitle(streamHandle);
            if (title != null) return title;
            return GetStationName(streamHandle);
        }

        // Other sources: use filename as track name
        try {
            // Non-stream sources use the file name without its extension; for example, a path
            // ending in "song.mp3" gives "song".
            var name = Path.GetFileNameWithoutExtension(pathOrUrl);
            _logger.LogDebug("Using filename as track: {Filename}", name);
            return name;
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to extract metadata from stream");
            return null;
        }
    }
}
