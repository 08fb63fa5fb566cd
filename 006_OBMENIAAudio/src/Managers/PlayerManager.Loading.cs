using ManagedBass;
using ManagedBass.Mix;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Loading and navigation: loads a track into the player's output mixer, moves through the
/// playlist by its <see cref="PlaybackMode"/> (next, previous, goto), assigns playlists, modes and
/// inputs, and attaches players to zones.
/// </summary>
public sealed partial class PlayerManager : IPlayerManager
{
    private Player RequirePlayer(Guid id)
    {
        lock (_lock)
        {
            return _players.TryGetValue(id, out var player)
                ? player
                : throw new InvalidOperationException($"Player with ID {id} not found");
        }
    }

    #region Loading

    /// <summary>Loads a file or stream URL into the player without starting it.</summary>
    public Task LoadAsync(Guid id, string path, CancellationToken cancellationToken = default)
        => LoadAsyncCore(id, path, cancellationToken: cancellationToken);

    /// <summary>
    /// Opens <paramref name="pathOrUrl"/> as a decode stream and swaps it into the player's output
    /// mixer in place of the current stream. The player's state is left as it is: callers that play
    /// resume the stream afterwards. Throws when the stream cannot be opened.
    /// </summary>
    private async Task LoadAsyncCore(Guid id, string pathOrUrl, float fadeInSeconds = 0f,
        CancellationToken cancellationToken = default, SoundMachineTrack? soundMachineTrack = null)
    {
        var player = RequirePlayer(id);
        lock (_lock)
        {
            if (!_loadingPlayers.Add(id))
                throw new InvalidOperationException($"Player '{player.Name}' is already loading a track");
        }

        try
        {
            // SoundMachine URLs carry access tokens in the query, which stay out of the log.
            var logUrl = soundMachineTrack is null ? pathOrUrl : RedactUrlQuery(pathOrUrl);
            var track = soundMachineTrack is null ? await SyncPlaylistIndexAsync(id, pathOrUrl, cancellationToken) : null;

            var handle = await LoadNextStreamAsync(pathOrUrl, logUrl);
            if (handle == 0)
                throw new InvalidOperationException($"Failed to load '{logUrl}'");
            if (cancellationToken.IsCancellationRequested)
            {
                Bass.StreamFree(handle);
                cancellationToken.ThrowIfCancellationRequested();
            }

            lock (_lock)
            {
                if (!_playerStates.TryGetValue(id, out var state))
                {
                    Bass.StreamFree(handle);
                    throw new InvalidOperationException($"Player state for ID {id} not found");
                }

                CleanupCrossfadeLocked(id, state);
                UnloadStreamLocked(id, state);

                var mixer = GetOrCreateOutputMixer(id, state);
                // A fading-in stream joins silent; the ramp below raises it.
                if (fadeInSeconds > 0f)
                    Bass.ChannelSetAttribute(handle, ChannelAttribute.Volume, 0f);
                if (mixer == 0 || !AddStreamToOutputMixer(mixer, handle))
                {
                    var error = Bass.LastError;
                    Bass.StreamFree(handle);
                    throw new InvalidOperationException($"Failed to add '{logUrl}' to the output mixer: {error}");
                }

                state.StreamHandle = handle;
                state.CurrentPath = pathOrUrl;
                state.SoundMachineTrack = soundMachineTrack;
                state.IsStream = soundMachineTrack is null && pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                var length = Bass.ChannelGetLength(handle, PositionFlags.Bytes);
                state.Duration = length != -1 ? new Duration(Bass.ChannelBytes2Seconds(handle, length)) : Duration.Zero;
                state.StallStartTime = null;
                state.StallSkipLogEmitted = false;
                state.LastStallCheckPosition = -1.0;
                state.TrackEndedSeenAt = null;

                player.Position = Duration.Zero;
                if (soundMachineTrack is not null)
                {
                    ApplySoundMachineMetadata(player, soundMachineTrack);
                }
                else
                {
                    // Same display rules as a crossfade swap: the primary stream shows its own
                    // metadata, file tracks their playlist title.
                    player.CurrentTrackPath = pathOrUrl;
                    if (player.IsFailoverEnabled)
                        player.IsOnBackup = !state.IsStream;
                    player.StationName = state.IsStream ? GetStationName(handle) : null;
                    var displayTrack = state.IsStream ? null : track;
                    player.CurrentTitle = NullIfBlank(displayTrack?.Title);
                    player.CurrentArtist = NullIfBlank(displayTrack?.Artist);
                    player.CurrentTrack = GetCurrentStreamTitle(handle)
                                          ?? player.StationName
                                          ?? FormatTrackDisplay(displayTrack)
                                          ?? GetStreamMetadata(handle, pathOrUrl);
                }

                RegisterTrackEndSyncs(id, state, player);
                if (state.IsStream) RegisterMetadataSyncs(id, state, player);
            }

            // A first load creates the output mixer, whose splitters the router builds now,
            // paused until the player resumes.
            var routes = new HashSet<Guid>(await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken));
            lock (_lock) routes.UnionWith(player.RoutedZoneIds);
            if (routes.Count > 0)
            {
                await _matrixRouter.RouteAsync(id, routes, startPaused: true, cancellationToken);
                ApplyPlayerVolume(id, BaseGain(player));
            }

            if (fadeInSeconds > 0f)
                _ = FadeInCurrentStreamAsync(id, fadeInSeconds, CancellationToken.None);

            _logger.LogInformation("Player '{Name}' ({Id}) loaded {Path}", player.Name, id, logUrl);
            PublishStateChangeEvent(id, player.Name, player.State, player.State);
        }
        finally
        {
            lock (_lock) _loadingPlayers.Remove(id);
        }
    }

    /// <summary>
    /// Takes the current stream out of the mixer and frees it, with its syncs and SoundMachine
    /// progress. Caller holds <c>_lock</c>.
    /// </summary>
    private void UnloadStreamLocked(Guid id, PlayerState state)
    {
        if (state.StreamHandle == 0) return;
        RemoveTrackEndSyncs(state);
        RemoveMetadataSyncs(state);
        ReportSoundMachineProgressLocked(id, state);
        if (state.OutputMixerHandle != 0)
            BassMix.MixerRemoveChannel(state.StreamHandle);
        Bass.StreamFree(state.StreamHandle);
        state.StreamHandle = 0;
    }

    /// <summary>
    /// Points the player's playlist at the track being loaded when it holds it, so a load from any
    /// path (Play, a reload, a restore) leaves the playlist position on the playing track.
    /// </summary>
    private async Task<Track?> SyncPlaylistIndexAsync(Guid id, string pathOrUrl, CancellationToken cancellationToken)
    {
        Guid? playlistId;
        lock (_lock) playlistId = _players.TryGetValue(id, out var p) ? p.PlaylistId : null;
        if (playlistId is null) return null;

        var playlist = await _playlistManager.GetByIdAsync(playlistId.Value, cancellationToken);
        if (playlist is null) return null;
        var current = playlist.GetCurrentTrack();
        if (current is not null && PlaylistContinuesCurrentTrack(current.Path, pathOrUrl))
            return current;

        var index = playlist.Tracks.FindIndex(t => PlaylistContinuesCurrentTrack(t.Path, pathOrUrl));
        if (index < 0) return null;
        var previous = playlist.CurrentIndex;
        playlist.CurrentIndex = PositionOfTrack(playlist, index);
        await _playlistManager.UpdateAsync(playlist, cancellationToken);
        PublishPlaylistIndexChanged(playlist, previous);
        return playlist.Tracks[index];
    }

    /// <summary>Whether a playlist entry is the track loaded from <paramref name="loadedPath"/>.</summary>
    private static bool PlaylistContinuesCurrentTrack(string trackPath, string loadedPath)
        => string.Equals(trackPath.Trim(), loadedPath.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The playlist position (<see cref="Playlist.CurrentIndex"/>) of a track index.</summary>
    private static int PositionOfTrack(Playlist playlist, int trackIndex)
        => playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder is { } order && order.Count == playlist.Tracks.Count
            ? order.IndexOf(trackIndex)
            : trackIndex;

    /// <summary>Index of the playlist's primary stream (its first URL entry); -1 when it has none.</summary>
    private static int FindStreamTrackIndex(Playlist playlist)
        => playlist.Tracks.FindIndex(t => t.IsStream || t.Path.StartsWith("http", StringComparison.OrdinalIgnoreCase));

    /// <summary>A failover player on its backup goes back to the primary stream once the internet is back.</summary>
    private bool ShouldReturnToStream(Player player)
        => player.IsFailoverEnabled && player.IsOnBackup && _internetMonitor?.IsOnline == true;

    /// <summary>A stalled stream may be skipped unless the user or the licence stopped the player.</summary>
    private static bool MayStallSkip(StopReason? lastStopReason)
        => lastStopReason is not (StopReason.UserRequested or StopReason.LicenseRevoked);

    #endregion

    #region Navigation

    /// <inheritdoc />
    public async Task NextTrackAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        // SoundMachine tracks are skipped on the server (SkipAsync), not taken from a playlist.
        if (player.Type == SourceType.SoundMachine)
        {
            await SkipAsync(id, cancellationToken);
            return;
        }

        await NextTrackAsync(id, 0, NoSavedRoutes, cancellationToken, 0f, manual: true);
    }

    /// <summary>
    /// Moves the player to its next track. An automatic advance (track end, stall skip) follows the
    /// playlist's mode; a manual one steps on even in repeat-one and stop-after. A track that fails
    /// to load raises the player's alert and is skipped, until every track has failed.
    /// </summary>
    private async Task NextTrackAsync(Guid id, int attempt, IReadOnlySet<Guid> savedRoutes,
        CancellationToken cancellationToken, float fadeInSeconds, bool manual = false)
    {
        Player? player;
        bool wasPlaying, wasPaused, streamDropped;
        lock (_lock)
        {
            if (!_players.TryGetValue(id, out player) || !_playerStates.TryGetValue(id, out var state))
                return;
            wasPlaying = player.State is PlaybackState.Playing or PlaybackState.Buffering or PlaybackState.Loading;
            wasPaused = player.State == PlaybackState.Paused;
            streamDropped = !manual && state.IsStream;
        }

        if (player.Type == SourceType.SoundMachine)
        {
            await NextSoundMachineTrackAsync(id, player, wasPlaying, savedRoutes, attempt, cancellationToken);
            return;
        }

        var playlist = player.PlaylistId is { } playlistId
            ? await _playlistManager.GetByIdAsync(playlistId, cancellationToken)
            : null;
        if (playlist is null || playlist.Tracks.Count == 0)
        {
            _logger.LogDebug("Player '{Name}' ({Id}) has no playlist tracks to advance to", player.Name, id);
            return;
        }

        // A dropped stream hands over to the next track with a short fade-in.
        if (streamDropped)
            fadeInSeconds = Math.Max(fadeInSeconds, StreamDropFadeInSeconds(player));

        var count = playlist.Tracks.Count;
        var current = playlist.GetCurrentTrack();
        int position;
        if (ShouldReturnToStream(player) && FindStreamTrackIndex(playlist) is var streamIndex and >= 0
            && PositionOfTrack(playlist, streamIndex) != playlist.CurrentIndex)
        {
            // Back to the primary: the backup position is kept for the next drop.
            _failoverResume.Remember(id, playlist.CurrentIndex);
            position = PositionOfTrack(playlist, streamIndex);
        }
        else if (streamDropped && player.IsFailoverEnabled && _failoverResume.TryTake(id, out var backup) && backup >= 0 && backup < count)
        {
            position = backup;
        }
        else if (current is null || (player.CurrentTrackPath is { } loaded && !PlaylistContinuesCurrentTrack(current.Path, loaded)))
        {
            // The playlist does not continue the loaded track (it was changed, has not started or
            // has ended): it starts at its current track, or at the first.
            position = current is null ? 0 : playlist.CurrentIndex;
        }
        else if (manual && playlist.Mode is PlaybackMode.RepeatOne or PlaybackMode.StopAfterCurrent)
        {
            position = (playlist.CurrentIndex + 1) % count;
        }
        else
        {
            position = CalculateNextTrackIndex(playlist);
        }

        if (position < 0 || position >= count)
        {
            await EndPlaylistAsync(id, player, playlist, cancellationToken);
            return;
        }

        try
        {
            await MoveToAsync(id, player, playlist, position, wasPlaying, wasPaused, fadeInSeconds, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Player '{Name}' ({Id}) could not load track {Position}; skipping it", player.Name, id, position);
            PublishPlayerAlert(id, player.Name, PlayerAlertKind.DownloadsFailing);
            // The failed track counts as the current one, so the skip steps on from it.
            lock (_lock) player.CurrentTrackPath = playlist.GetCurrentTrack()?.Path;
            if (attempt + 1 < count)
            {
                await NextTrackAsync(id, attempt + 1, savedRoutes, cancellationToken, fadeInSeconds, manual: true);
                return;
            }

            player.LastStopReason = StopReason.AllTracksFailedToLoad;
            await StopAsync(id, cancellationToken);
            return;
        }

        if (attempt > 0)
            PublishPlayerAlert(id, player.Name, PlayerAlertKind.DownloadsRecovered);

        // A player that lost its routes during the advance gets the ones it had back.
        if (savedRoutes.Count > 0 && (await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken)).Count == 0)
            await _matrixRouter.RouteAsync(id, savedRoutes, !wasPlaying, cancellationToken);
    }

    /// <summary>
    /// Puts the playlist at <paramref name="position"/> and brings its track in: loaded and resumed
    /// when the player was playing, loaded behind the pause when paused, otherwise only cued.
    /// </summary>
    private async Task MoveToAsync(Guid id, Player player, Playlist playlist, int position,
        bool wasPlaying, bool wasPaused, float fadeInSeconds, CancellationToken cancellationToken)
    {
        var previous = playlist.CurrentIndex;
        playlist.CurrentIndex = position;
        await _playlistManager.UpdateAsync(playlist, cancellationToken);
        PublishPlaylistIndexChanged(playlist, previous);
        var track = playlist.GetCurrentTrack()!;

        if (!wasPlaying && !wasPaused)
        {
            CueTrack(id, player, track);
            return;
        }

        await LoadAsyncCore(id, track.Path, wasPlaying ? fadeInSeconds : 0f, cancellationToken);
        if (wasPlaying)
            ResumeLoadedStream(id, player);
    }

    /// <summary>
    /// Makes <paramref name="track"/> the player's current track without opening it: Play loads it.
    /// </summary>
    private void CueTrack(Guid id, Player player, Track track)
    {
        lock (_lock)
        {
            if (_playerStates.TryGetValue(id, out var state))
            {
                CleanupCrossfadeLocked(id, state);
                UnloadStreamLocked(id, state);
            }
            player.CurrentTrackPath = track.Path;
            player.Position = Duration.Zero;
            player.StationName = null;
            player.CurrentTitle = NullIfBlank(track.Title);
            player.CurrentArtist = NullIfBlank(track.Artist);
            player.CurrentTrack = FormatTrackDisplay(track) ?? Path.GetFileNameWithoutExtension(track.Path);
        }
        PublishStateChangeEvent(id, player.Name, player.State, player.State);
    }

    /// <summary>
    /// The playlist has nothing more to play: the player stops. Play afterwards starts the playlist
    /// over, or after a stop-after continues with the following track.
    /// </summary>
    private async Task EndPlaylistAsync(Guid id, Player player, Playlist playlist, CancellationToken cancellationToken)
    {
        var stopAfter = playlist.Mode == PlaybackMode.StopAfterCurrent;
        var previous = playlist.CurrentIndex;
        // Past the last track PlayAsync restarts at the first.
        playlist.CurrentIndex = stopAfter ? Math.Min(previous + 1, playlist.Tracks.Count) : playlist.Tracks.Count;
        await _playlistManager.UpdateAsync(playlist, cancellationToken);
        PublishPlaylistIndexChanged(playlist, previous);

        lock (_lock)
        {
            player.LastStopReason = stopAfter ? StopReason.StoppedAfterTrack : StopReason.PlaylistEnded;
            player.CurrentTrackPath = null;
        }
        _logger.LogInformation("Player '{Name}' ({Id}) reached the end of its playlist ({Reason})", player.Name, id, player.LastStopReason);
        await StopAsync(id, cancellationToken);
    }

    /// <inheritdoc />
    public async Task PreviousTrackAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        var playlist = player.PlaylistId is { } playlistId
            ? await _playlistManager.GetByIdAsync(playlistId, cancellationToken)
            : null;
        if (player.Type == SourceType.SoundMachine || playlist is null || playlist.Tracks.Count == 0)
            return;

        bool wasPlaying, wasPaused;
        lock (_lock)
        {
            wasPlaying = player.State is PlaybackState.Playing or PlaybackState.Buffering or PlaybackState.Loading;
            wasPaused = player.State == PlaybackState.Paused;
        }
        await MoveToAsync(id, player, playlist, CalculatePreviousTrackIndex(playlist), wasPlaying, wasPaused, 0f, cancellationToken);
    }

    /// <inheritdoc />
    public Task GotoTrackAsync(Guid id, int trackIndex, CancellationToken cancellationToken = default)
        => GotoTrackAsync(id, trackIndex, startPlayback: true, cancellationToken);

    /// <inheritdoc />
    public async Task GotoTrackAsync(Guid id, int trackIndex, bool startPlayback, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        var playlist = (player.PlaylistId is { } playlistId
            ? await _playlistManager.GetByIdAsync(playlistId, cancellationToken)
            : null) ?? throw new InvalidOperationException($"Player '{player.Name}' has no playlist");
        // An index past the playlist leaves the player where it is, as a next past the end does.
        if (trackIndex < 0 || trackIndex >= playlist.Tracks.Count)
        {
            _logger.LogWarning("Player '{Name}' ({Id}) has no track {Index}", player.Name, id, trackIndex);
            return;
        }

        var position = PositionOfTrack(playlist, trackIndex);
        bool wasPlaying;
        lock (_lock) wasPlaying = player.State is PlaybackState.Playing or PlaybackState.Buffering or PlaybackState.Loading;

        if (startPlayback && wasPlaying)
        {
            await MoveToAsync(id, player, playlist, position, wasPlaying: true, wasPaused: false, 0f, cancellationToken);
            return;
        }

        // Cued; Play then starts it behind the licence check.
        await MoveToAsync(id, player, playlist, position, wasPlaying: false, wasPaused: false, 0f, cancellationToken);
        if (startPlayback)
            await PlayAsync(id, cancellationToken);
        else if (player.State != PlaybackState.Stopped)
            await StopAsync(id, cancellationToken);
    }

    #endregion

    #region Playlists, modes and inputs

    /// <inheritdoc />
    public async Task SetPlaylistAsync(Guid id, Guid playlistId, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        var gate = _assignLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var playlist = await _playlistManager.GetByIdAsync(playlistId, cancellationToken)
                           ?? throw new InvalidOperationException($"Playlist with ID {playlistId} not found");

            string? loaded;
            bool playing;
            lock (_lock)
            {
                player.PlaylistId = playlistId;
                loaded = player.CurrentTrackPath;
                playing = player.State is PlaybackState.Playing or PlaybackState.Buffering or PlaybackState.Loading;
            }

            var index = loaded is null ? -1 : playlist.Tracks.FindIndex(t => PlaylistContinuesCurrentTrack(t.Path, loaded));
            if (index >= 0)
            {
                // The new playlist holds the loaded track: it carries on from there.
                var previous = playlist.CurrentIndex;
                playlist.CurrentIndex = PositionOfTrack(playlist, index);
                await _playlistManager.UpdateAsync(playlist, cancellationToken);
                PublishPlaylistIndexChanged(playlist, previous);
            }
            else if (!playing && loaded is not null)
            {
                // A stopped or paused player drops the old playlist's track, so Play starts the
                // new playlist; a playing one finishes its track first.
                lock (_lock)
                {
                    if (_playerStates.TryGetValue(id, out var state)) UnloadStreamLocked(id, state);
                    player.CurrentTrackPath = null;
                    ClearTrackTitle(player);
                    if (player.State == PlaybackState.Paused) player.State = PlaybackState.Stopped;
                }
            }

            _logger.LogInformation("Player '{Name}' ({Id}) playlist set to '{Playlist}' ({PlaylistId})",
                player.Name, id, playlist.Name, playlistId);
        }
        finally
        {
            gate.Release();
        }
        PublishStateChangeEvent(id, player.Name, player.State, player.State);
    }

    /// <inheritdoc />
    public async Task<Guid> AssignPlaylistAsync(Guid id, Guid playlistId, CancellationToken cancellationToken = default)
    {
        await SetPlaylistAsync(id, playlistId, cancellationToken);
        return playlistId;
    }

    /// <inheritdoc />
    public async Task<Guid> SetPlayerModeAsync(Guid id, PlaybackMode mode, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        var playlist = player.PlaylistId is { } playlistId
            ? await _playlistManager.GetByIdAsync(playlistId, cancellationToken)
            : null;
        if (playlist is null)
        {
            // A player without a playlist gets its own transient one to carry the mode.
            playlist = await _playlistManager.GetOrCreateTransientAsync(id, player.Name, cancellationToken);
            lock (_lock) player.PlaylistId = playlist.Id;
        }
        else if (!playlist.IsTransient)
        {
            // The mode is this player's own: it moves onto a working copy, so a saved playlist keeps its mode.
            playlist = await _playlistManager.ForkToTransientAsync(id, player.Name, playlist.Id, cancellationToken);
            await SetPlaylistAsync(id, playlist.Id, cancellationToken);
        }

        await _playlistManager.SetModeAsync(playlist.Id, mode, cancellationToken);
        _logger.LogInformation("Player '{Name}' ({Id}) playback mode set to {Mode}", player.Name, id, mode);
        return playlist.Id;
    }

    /// <inheritdoc />
    public async Task SetInputSourceAsync(Guid id, Guid newInputDeviceId, int channelIndex, bool isStereoInput,
        CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        var gate = _assignLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            bool active;
            lock (_lock) active = _inputPushStreams.ContainsKey(id);
            // A live input is torn down on its old device and rebuilt on the new one.
            if (active)
                DeactivateInput(id, player);

            lock (_lock)
            {
                player.InputDeviceId = newInputDeviceId;
                player.ChannelIndex = channelIndex;
                player.IsStereoInput = isStereoInput;
            }
            _logger.LogInformation("Player '{Name}' ({Id}) input set to device {Device} channel {Channel} (stereo: {Stereo})",
                player.Name, id, newInputDeviceId, channelIndex, isStereoInput);

            if (active)
                await ActivateInputAsync(id, player, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
        PublishStateChangeEvent(id, player.Name, player.State, player.State);
    }

    /// <inheritdoc />
    public async Task UnloadPlayersForEmptyPlaylistAsync(Guid playlistId, CancellationToken cancellationToken = default)
    {
        List<Player> bound;
        lock (_lock)
            bound = _players.Values.Where(p => p.PlaylistId == playlistId && p.Type == SourceType.Playlist).ToList();

        foreach (var player in bound)
        {
            lock (_lock)
            {
                player.CurrentTrackPath = null;
                if (player.LastStopReason == StopReason.None)
                    player.LastStopReason = StopReason.PlaylistEnded;
            }
            await StopAsync(player.Id, cancellationToken);
        }
    }

    #endregion

    #region Zones and outputs

    /// <inheritdoc />
    public async Task AttachToZonesAsync(Guid id, IEnumerable<Guid> zoneIds, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        lock (_lock) player.RoutedZoneIds.UnionWith(zoneIds);
        await ReapplyPlayerOutputAsync(id, cancellationToken);
    }

    /// <inheritdoc />
    public async Task DetachFromZonesAsync(Guid id, IEnumerable<Guid> zoneIds, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        var zones = zoneIds.ToList();
        await _matrixRouter.UnrouteAsync(id, zones, cancellationToken);
        lock (_lock) player.RoutedZoneIds.ExceptWith(zones);
    }

    /// <inheritdoc />
    public async Task ReapplyPlayerOutputAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var player = RequirePlayer(id);
        var routes = new HashSet<Guid>(await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken));
        bool playing;
        lock (_lock)
        {
            routes.UnionWith(player.RoutedZoneIds);
            playing = player.State == PlaybackState.Playing;
        }
        if (routes.Count == 0) return;

        // Route first, paused unless the player plays, then wake a playing player.
        await _matrixRouter.RouteAsync(id, routes, startPaused: !playing, cancellationToken);
        ApplyPlayerVolume(id, BaseGain(player));
        if (playing && _matrixRouter is MatrixRouter router)
            router.ResumePlayer(id);
    }

    /// <inheritdoc />
    public T RunWithAsioInputsHeld<T>(int asioDeviceIndex, Func<IReadOnlySet<int>, T> action)
    {
        var held = new HashSet<int>();
        lock (_lock)
        {
            foreach (var (playerId, (device, channel)) in _asioChannelMap)
            {
                if (device != asioDeviceIndex) continue;
                held.Add(channel);
                if (_inputPushStreamsRight.ContainsKey(playerId)) held.Add(channel + 1);
            }
        }
        return action(held);
    }

    #endregion
}
