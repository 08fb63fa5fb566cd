using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ManagedBass;
using ManagedBass.Mix;
using OBMENIA.Audio.Capture;
using OBMENIA.Audio.Capture.AirPlay;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager
{
	private void ScheduleVolumeLog(Guid playerId, string playerName, float volume, bool isMuted)
	{
		// The entry is built without a timer; each branch below attaches one before storing it, so
		// the stored entry always carries a live timer.
		var newEntry = new VolumeLogEntry(null!, volume, isMuted, playerName);
		_volumeLogTimers.AddOrUpdate(playerId,
			_ =>
			{
				// Debounce: only the last volume within a 500 ms quiet window is logged. The
				// callback removes the entry first, so a change arriving after it fires starts a
				// fresh timer instead of rearming a finished one.
				var timer = new Timer(_ =>
				{
					// TryRemove makes the log happen at most once per quiet window even if the
					// callback races a new update.
					if (_volumeLogTimers.TryRemove(playerId, out var removed))
					{
						_logger.LogInformation("Player '{Name}' ({Id}) volume: {Volume:F2} muted={IsMuted}",
							removed.PlayerName, playerId, removed.Volume, removed.IsMuted);
					}
				}, null, 500, Timeout.Infinite);
				return newEntry with { Timer = timer };
			},
			(_, existing) =>
			{
				// Rearm the existing one-shot timer rather than creating another, so a burst of
				// changes (for example ten slider steps 100 ms apart) logs once, 500 ms after the
				// last step.
				existing.Timer.Change(500, Timeout.Infinite);
				// Keep the same timer but replace the values, so the eventual log shows the latest
				// volume, mute and name.
				return newEntry with { Timer = existing.Timer };
			});
	}

	/// <inheritdoc />
	public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
	{
		Player? airPlayPlayer = null;
		// Read under the lock, then deactivate outside it; deactivation is called without holding
		// the lock.
		lock (_lock)
		{
			if (_airPlayCaptures.ContainsKey(id) && _players.TryGetValue(id, out var p))
			{
				airPlayPlayer = p;
			}
		}
		if (airPlayPlayer != null)
		{
			DeactivateAirPlay(id, airPlayPlayer);
		}
		// Artwork is dropped for every player, not only active receivers, since artwork may
		// outlive an endpoint.
		lock (_lock) { _airPlayArtwork.Remove(id); }

		// Cancel any pending SoundMachine retry timer and stop the source before reaping.
		CancelSoundMachineRetry(id);
		_soundMachine?.Stop(id);

		// Crossfade cleanup runs here before the lock and again inside it on the state, so nothing
		// started in between survives.
		CleanupCrossfade(id);

		// Drop the player's ducking bookkeeping.
		_duckingCoordinator?.ForgetPlayer(id);

		// Clear player->mixer routes from database to prevent foreign key violations
		await _matrixRouter.ClearPlayerRoutesAsync(id, cancellationToken);

		string playerName;
		// Existence is checked only after the route clearing above, so a missing id still has its
		// routes cleared before the throw.
		lock (_lock)
		{
			if (!_players.TryGetValue(id, out var player))
			{
				throw new InvalidOperationException($"Player with ID {id} not found");
			}

			playerName = player.Name;

			_players.Remove(id);
			_playerNames.TryRemove(id, out _);
			_failoverResume.Forget(id);

			// Free the BASS stream to prevent handle leaks
			if (_playerStates.TryGetValue(id, out var state))
			{
				// The crossfade partner stream is released before the main stream handle is freed.
				CleanupCrossfadeLocked(id, state);
				if (state.StreamHandle != 0)
				{
					// Remove TrackEnd sync before freeing the stream
					RemoveTrackEndSyncs(state);
					RemoveMetadataSyncs(state);
					// Progress is reported while the stream handle is still valid, before it is
					// freed.
					ReportSoundMachineProgressLocked(id, state);
					Bass.StreamFree(state.StreamHandle);
					_logger.LogDebug("Player '{Name}' ({Id}) freed stream handle", playerName, id);
				}
				// State is removed even when no stream was loaded, so no bookkeeping outlives the
				// player.
				_playerStates.Remove(id);
			}

			_logger.LogInformation("Deleted player '{Name}' ({Id})", playerName, id);
		}

		// Release happens after the player is gone from the maps, unlike Stop, which only stops
		// the source.
		_soundMachine?.Release(id);

		// Delete the transient playlist owned by the player; a cleanup failure never breaks the deletion.
		try { await _playlistManager.DeleteOwnedTransientAsync(id, cancellationToken); }
		catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete owned transient playlist for player '{Name}' ({Id})", playerName, id); }

		// Deletion is announced as Stopped to Stopped, so listeners see a final state for the id.
		PublishStateChangeEvent(id, playerName, PlaybackState.Stopped, PlaybackState.Stopped);
	}

	/// <summary>
	/// Supplies the current playback-license state. Re-evaluated on every activation,
	/// so toggling the (runtime-mutable) license changes behaviour immediately.
	/// </summary>
	public void SetPlaybackLicenseCheck(Func<bool> isLicensed)
	{
		ArgumentNullException.ThrowIfNull(isLicensed);
		_isPlaybackLicensed = isLicensed;
	}

	/// <summary>Whether playback is currently licensed. Checked before starting non-Idle sources.</summary>
	public bool IsPlaybackLicensed => _isPlaybackLicensed();

	/// <summary>Supplies whether device loopback (a licensed source) may run.</summary>
	public void SetDeviceLoopbackLicenseCheck(Func<bool> isLicensed)
	{
		ArgumentNullException.ThrowIfNull(isLicensed);
		_isDeviceLoopbackLicensed = isLicensed;
	}

	/// <summary>Supplies whether per-application capture (a premium source) may run.</summary>
	public void SetProcessLoopbackLicenseCheck(Func<bool> isLicensed)
	{
		ArgumentNullException.ThrowIfNull(isLicensed);
		_isProcessLoopbackLicensed = isLicensed;
	}

	/// <summary>Supplies whether AirPlay (which needs a licensed source) may run.</summary>
	public void SetAirPlayLicenseCheck(Func<bool> isLicensed)
	{
		ArgumentNullException.ThrowIfNull(isLicensed);
		_isAirPlayLicensed = isLicensed;
	}

	/// <summary>Supplies the cap on concurrent AirPlay endpoints; 0 or less means unlimited.</summary>
	public void SetAirPlayLimit(Func<int> maxAirPlayPlayers)
	{
		ArgumentNullException.ThrowIfNull(maxAirPlayPlayers);
		_maxAirPlayPlayers = maxAirPlayPlayers;
	}

	/// <inheritdoc />
	public async Task PlayAsync(Guid id, CancellationToken cancellationToken = default)
	{
		Player? player;
		lock (_lock)
		{
			if (!_players.TryGetValue(id, out player))
			{
				throw new InvalidOperationException($"Player with ID {id} not found");
			}
		}

		// Licensing gate: nothing starts while playback is not licensed.
		if (!_isPlaybackLicensed())
		{
			// Operational event, not a state-change announce.
			_logger.LogWarning("Player '{Name}' ({Id}) not started: {Reason}", player.Name, id, PlaybackLicenseMessage);
			throw new InvalidOperationException(PlaybackLicenseMessage);
		}
		// Capture sources are individually licensed. ProcessLoopback records the refusal on
		// LastStopReason; DeviceLoopback just refuses.
		if (player.Type == SourceType.Loopback && !_isDeviceLoopbackLicensed())
		{
			_logger.LogWarning("Player '{Name}' ({Id}) not started: {Reason}", player.Name, id, DeviceLoopbackLicenseMessage);
			throw new InvalidOperationException(DeviceLoopbackLicenseMessage);
		}
		if (player.Type == SourceType.ProcessLoopback && !_isProcessLoopbackLicensed())
		{
			player.LastStopReason = StopReason.LicenseRevoked;
			_logger.LogWarning("Player '{Name}' ({Id}) not started: {Reason}", player.Name, id, ProcessLoopbackLicenseMessage);
			throw new InvalidOperationException(ProcessLoopbackLicenseMessage);
		}

		// Activate audio capture for Input (Line-In or Bluetooth) and DeviceLoopback.
		// This happens before the normal playback path.
		if (player.Type is SourceType.Input or SourceType.Loopback)
		{
			await ActivateInputAsync(id, player, cancellationToken);
		}
		else if (player.Type == SourceType.ProcessLoopback)
		{
			// ProcessLoopback: WASAPI Process Loopback for a specific application.
			await ActivateProcessLoopbackAsync(id, player, cancellationToken);
		}
		else if (player.Type == SourceType.AirPlay)
		{
			// AirPlay: an endpoint on the LAN receiving one sender's audio.
			lock (_lock)
			{
				// The duplicate check comes before the licence and cap checks, so replaying an
				// active endpoint succeeds even when the licence or cap would now refuse it.
				if (_airPlayCaptures.ContainsKey(id))
				{
					// Already receiving: a repeated play is a no-op.
					_logger.LogDebug("Player '{Name}' ({Id}) AirPlay endpoint already active; ignoring duplicate start",
						player.Name, id);
					return;
				}
			}
			if (!_isAirPlayLicensed())
			{
				player.LastStopReason = StopReason.LicenseRevoked;
				_logger.LogWarning("Player '{Name}' ({Id}) not started: {Reason}", player.Name, id, AirPlayLicenseMessage);
				throw new InvalidOperationException(AirPlayLicenseMessage);
			}
			// The receiver cap: a new endpoint past the limit is refused like an unlicensed one,
			// surfaced on LastStopReason and a warning.
			int maxAirPlay = _maxAirPlayPlayers();
			int activeAirPlay;
			// The count and the later activation are not under one lock, so two concurrent starts
			// can both pass the cap.
			lock (_lock) { activeAirPlay = _airPlayCaptures.Count; }
			// A cap of 0 or less means unlimited. With a cap of 2 and 2 active endpoints, a third
			// start is refused.
			if (maxAirPlay > 0 && activeAirPlay >= maxAirPlay)
			{
				player.LastStopReason = StopReason.LicenseRevoked;
				_logger.LogWarning("Player '{Name}' ({Id}) not started: {Reason}", player.Name, id, AirPlayLimitMessage(maxAirPlay));
				throw new InvalidOperationException(AirPlayLimitMessage(maxAirPlay));
			}
			await ActivateAirPlayAsync(id, player, cancellationToken);
		}
		else if (player.Type == SourceType.SoundMachine)
		{
			// SoundMachine source: activation and playback are handled together.
			await PlaySoundMachineAsync(id, player, cancellationToken);
		}
		else
		{
			// Normal Playback Logic

			// Reload track if needed
			string? trackToReload = null;
			Guid? playlistToAutoSelect = null;

			lock (_lock)
			{
			    // Between tracks (a soft advance or crossfade still in flight): ignore the Play.
			    if (_playerStates.TryGetValue(id, out var betweenState)
			        && IsBetweenTracksLocked(player, betweenState))
			    {
			        _logger.LogDebug("Player '{Name}' ({Id}) is between tracks; ignoring Play", player.Name, id);
			        return;
			    }

			    bool streamRequiresReload = false;
			    if (_playerStates.TryGetValue(id, out var state))
			    {
			        // Reload when the stream was freed, a live stream has stopped,
			        // or a file stream stopped after having played.
			        if (state.StreamHandle == 0
			            || (state.IsStream && Bass.ChannelIsActive(state.StreamHandle) == ManagedBass.PlaybackState.Stopped)
			            || (!state.IsStream && Bass.ChannelIsActive(state.StreamHandle) == ManagedBass.PlaybackState.Stopped && Bass.ChannelGetPosition(state.StreamHandle) > 0))
			        {
			            streamRequiresReload = true;
			        }
			    }

			    // An Ended player is not reloaded here; it resumes whatever stream remains.
			    if (_playerStates.TryGetValue(id, out state) && player.State != PlaybackState.Ended && streamRequiresReload)
			    {
			        if (!string.IsNullOrEmpty(player.CurrentTrackPath))
			        {
			            trackToReload = player.CurrentTrackPath;
			        }
			        else if (player.PlaylistId.HasValue)
			        {
			            playlistToAutoSelect = player.PlaylistId.Value;
			        }
			    }
			}

			// If no track but a playlist is assigned, resolve the current track from it,
			// after releasing the player lock.
			if (trackToReload == null && playlistToAutoSelect != null)
			{
				var autoPlaylist = await _playlistManager.GetByIdAsync(playlistToAutoSelect.Value, cancellationToken);
				var autoTrack = autoPlaylist?.GetCurrentTrack();
				// A playlist whose index points past its tracks restarts at the first track, and
				// the index change is published.
				if (autoTrack == null && autoPlaylist?.Tracks.Count > 0)
				{
					var oldIndex = autoPlaylist.CurrentIndex;
					autoPlaylist.CurrentIndex = 0;
					autoTrack = autoPlaylist.GetCurrentTrack();
					PublishPlaylistIndexChanged(autoPlaylist, oldIndex);
				}
				if (autoTrack != null)
				{
					trackToReload = autoTrack.Path;
					_logger.LogInformation("Player '{Name}' ({Id}) resolved track from playlist: {Path}", player.Name, id, trackToReload);
				}
			}

			if (trackToReload != null)
			{
				_logger.LogInformation("Player '{Name}' ({Id}) reloading track before playing: {Path}", player.Name, id, trackToReload);
				await LoadAsync(id, trackToReload, cancellationToken);
			}

			// Runs even when nothing was reloaded; it throws if no stream is loaded.
			ResumeLoadedStream(id, player);
		}
	}

	// Is the player between tracks — a soft advance still promoting (IsAdvancingTrack) or a
	// crossfade still fading out? Used by Play to ignore a start during that hand-off.
	private static bool IsBetweenTracksLocked(Player player, PlayerState state)
		=> player.State == PlaybackState.Loading
			&& (state.CrossfadeState != CrossfadeState.None || state.IsAdvancingTrack);

	// Decides whether a stream handle is decode-only; when null, the stream's own flags decide.
	internal Func<int, bool>? IsDecodeStreamOverride { get; set; }

	private void ResumeLoadedStream(Guid id, Player player)
	{
		bool pumpedDecodeStream = false;
		lock (_lock)
		{
			if (!_players.TryGetValue(id, out var p))
			{
				throw new InvalidOperationException($"Player with ID {id} not found");
			}
			if (!_playerStates.TryGetValue(id, out var state))
			{
				throw new InvalidOperationException($"Player state for ID {id} not found");
			}
			if (state.StreamHandle == 0)
			{
				throw new InvalidOperationException("No audio loaded. Load a file or stream first");
			}

			int stream = state.StreamHandle;

			// Make sure the player's output mixer is running.
			if (state.OutputMixerHandle != 0 && Bass.ChannelIsActive(state.OutputMixerHandle) != ManagedBass.PlaybackState.Playing)
			{
				Bass.ChannelPlay(state.OutputMixerHandle, false);
			}

			// A decode-only stream (BASS_STREAM_DECODE) cannot be played; it is pumped by the router.
			// Skip the play so it does not fail into a bogus Error state.
			if (IsDecodeStreamOverride?.Invoke(stream) ?? (Bass.ChannelGetInfo(stream).Flags & BassFlags.Decode) != 0)
			{
				pumpedDecodeStream = true;
				_logger.LogDebug("Player '{Name}' ({Id}) resumed (decode stream)", p.Name, id);
			}
			else if (!Bass.ChannelPlay(stream))
			{
				var error = Bass.LastError;
				_logger.LogError("Player '{Name}' ({Id}) failed to play: {Error}", player.Name, id, error);
				var oldStateErr = player.State;
				// The Error state is published before throwing so listeners see the failure even
				// though the caller gets an exception.
				player.State = PlaybackState.Error;
				PublishStateChangeEvent(id, player.Name, oldStateErr, PlaybackState.Error);
				throw new InvalidOperationException($"Failed to play: {error}");
			}

			// Announce only on an actual change so logs/DTOs don't churn when already Playing.
			if (player.State != PlaybackState.Playing)
			{
				// Starting playback overrides any prior stop reason.
				player.LastStopReason = StopReason.None;
				var oldState = player.State;
				player.State = PlaybackState.Playing;
				PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Playing);
			}
			// Route connection is handled by the router; no route checks here.
			_logger.LogDebug("Playing player '{Name}' ({Id}) route checks skipped (handled by router)", player.Name, id);
		}
		// A decode stream is pumped by the router; have it resume this player.
		if (pumpedDecodeStream
			&& _matrixRouter is MatrixRouter { } router)
		{
			router.ResumePlayer(id);
		}
	}

	/// <inheritdoc />
	public Task PauseAsync(Guid id, CancellationToken cancellationToken = default)
	{
		Player player;
		lock (_lock)
		{
			if (!_players.TryGetValue(id, out player!))
			{
				throw new InvalidOperationException($"Player with ID {id} not found");
			}
		}
		if (player.Type is SourceType.Input or SourceType.Loopback)
		{
			DeactivateInput(id, player);
			return Task.CompletedTask;
		}
		if (player.Type == SourceType.ProcessLoopback)
		{
			DeactivateProcessLoopback(id, player);
			return Task.CompletedTask;
		}
		if (player.Type == SourceType.AirPlay)
		{
			DeactivateAirPlay(id, player);
			return Task.CompletedTask;
		}

		lock (_lock)
		{
			// Standby players ignore Pause without error, while a missing stream throws.
			if (player.State == PlaybackState.Standby)
			{
				_logger.LogDebug("Player '{Name}' ({Id}) on standby; Pause ignored", player.Name, id);
				return Task.CompletedTask;
			}
			if (!_playerStates.TryGetValue(id, out var pauseState) || pauseState.StreamHandle == 0)
			{
				throw new InvalidOperationException("No audio loaded");
			}

			var oldState = player.State;
			// Pause changes only the state; the stream is not paused here, the router silences the
			// output.
			player.State = PlaybackState.Paused;
			PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Paused);
			_logger.LogInformation("Paused player '{Name}' ({Id})", player.Name, id);
		}
		// Output audibility of a paused source is owned by the router.
		if (_matrixRouter is MatrixRouter router)
		{
			router.PausePlayer(id);
		}
		return Task.CompletedTask;
	}

	/// <inheritdoc />
	public Task StopAsync(Guid id, CancellationToken cancellationToken = default)
	{
		Player player;
		lock (_lock)
		{
			if (!_players.TryGetValue(id, out player!))
			{
				throw new InvalidOperationException($"Player with ID {id} not found");
			}
		}

		// Building the stack trace is costly, so it is done only when debug logging is enabled.
		if (_logger.IsEnabled(LogLevel.Debug))
		{
			_logger.LogDebug("Player '{Name}' ({Id}) StopAsync called from {Caller}", player.Name, id, CallerChain.Describe(new StackTrace(1).ToString(), 3));
		}

		if (player.Type is SourceType.Input or SourceType.Loopback)
		{
			DeactivateInput(id, player);
			return Task.CompletedTask;
		}
		if (player.Type == SourceType.ProcessLoopback)
		{
			DeactivateProcessLoopback(id, player);
			return Task.CompletedTask;
		}
		if (player.Type == SourceType.AirPlay)
		{
			DeactivateAirPlay(id, player);
			return Task.CompletedTask;
		}

		// No return here: a SoundMachine player continues through the normal stream stop below.
		if (player.Type == SourceType.SoundMachine)
		{
			// The SoundMachine source outlives transport: Stop keeps the source and just stops
			// playback. Cancel any pending device-retry and stop the device without
			// releasing — Play re-activates it. (Delete releases; this does not.)
			CancelSoundMachineRetry(id);
			_soundMachine?.Stop(id);
		}

		// Stopping ends a pending crossfade outright.
		CleanupCrossfade(id);

		lock (_lock)
		{
			if (!_playerStates.TryGetValue(id, out var state) || state.StreamHandle == 0)
			{
				// Player is already stopped (e.g. after NextTrack from Idle state).
				// Just update the state and announce. The title is cleared only when there
				// is no current track.
				if (player.LastStopReason == StopReason.None)
				{
					player.LastStopReason = StopReason.UserRequested;
				}
				var oldState = player.State;
				player.State = PlaybackState.Stopped;
				player.Position = Duration.Zero;
				// A kept track path keeps its title, so a later Play reloads the same track.
				if (player.CurrentTrackPath == null)
				{
					ClearTrackTitle(player);
				}
				if (player.Type == SourceType.SoundMachine)
				{
					// A pending retry is no longer wanted once stopped.
					CancelSoundMachineRetryLocked(id);
				}
				PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Stopped);
				_logger.LogInformation("Player '{Name}' ({Id}) already stopped (no audio loaded)", player.Name, id);
				return Task.CompletedTask;
			}
		}

		// Have the router pause the player's output, outside the lock.
		if (_matrixRouter is MatrixRouter router)
		{
			router.PausePlayer(id);
		}

		lock (_lock)
		{
			// State may have been removed by a concurrent delete while the lock was released.
			if (!_playerStates.TryGetValue(id, out var state))
			{
				return Task.CompletedTask;
			}

			CleanupCrossfadeLocked(id, state);

			// Remove TrackEnd sync before stopping
			RemoveTrackEndSyncs(state);
			RemoveMetadataSyncs(state);
			ReportSoundMachineProgressLocked(id, state);

			// Remove the source stream from the mixer and free it, then rewind the output mixer.
			if (state.StreamHandle != 0 && state.OutputMixerHandle != 0)
			{
				BassMix.MixerRemoveChannel(state.StreamHandle);
				Bass.StreamFree(state.StreamHandle);
				state.StreamHandle = 0;
			}
			if (state.OutputMixerHandle != 0)
			{
				// The mixer is rewound so the next start does not resume from buffered output.
				Bass.ChannelSetPosition(state.OutputMixerHandle, 0);
			}

			if (player.LastStopReason == StopReason.None)
			{
				player.LastStopReason = StopReason.UserRequested;
			}
			var oldState = player.State;
			player.State = PlaybackState.Stopped;
			player.Position = Duration.Zero;
			if (player.CurrentTrackPath == null)
			{
				ClearTrackTitle(player);
			}
			if (player.Type == SourceType.SoundMachine)
			{
				// A pending retry is no longer wanted once stopped.
				CancelSoundMachineRetryLocked(id);
			}
			PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Stopped);
			_logger.LogInformation("Stopped player '{Name}' ({Id})", player.Name, id);
			return Task.CompletedTask;
		}
	}

	/// <inheritdoc />
	public Task SeekAsync(Guid id, Duration position, CancellationToken cancellationToken = default)
	{
		lock (_lock)
		{
			if (!_players.TryGetValue(id, out var player))
			{
				throw new InvalidOperationException($"Player with ID {id} not found");
			}
			if (!_playerStates.TryGetValue(id, out var state) || state.StreamHandle == 0)
			{
				throw new InvalidOperationException("No audio loaded");
			}

			// Streams of unknown length (live or push streams) report -1 and cannot be seeked.
			long totalBytes = Bass.ChannelGetLength(state.StreamHandle);
			// A length of -1 means unknown length, so the seek is skipped without an error.
			if (totalBytes == -1)
			{
				_logger.LogDebug("Skipping seek for player '{Name}' ({Id}): stream has no known length (live or push stream)", player.Name, id);
				return Task.CompletedTask;
			}

			// The position is stored only on success; a failed seek leaves the old position.
			long position_bytes = Bass.ChannelSeconds2Bytes(state.StreamHandle, position.TotalSeconds);
			if (Bass.ChannelSetPosition(state.StreamHandle, position_bytes))
			{
				player.Position = position;
				_logger.LogDebug("Player '{Name}' ({Id}) seeked to {Position}s", player.Name, id, position.TotalSeconds);
			}
			else
			{
				var error = Bass.LastError;
				// BASS_ERROR_NOTFILE (37) = channel does not support seeking (e.g. still buffering a stream)
				// Log as debug rather than warning — this is an expected race during stream startup.
				if (error == Errors.NotFile)
				{
					_logger.LogDebug("Cannot seek player '{Name}' ({Id}): stream does not support seeking (buffered stream not yet at position)", player.Name, id);
				}
				else
				{
					_logger.LogWarning("Failed to seek player '{Name}' ({Id}): {Error}", player.Name, id, error);
				}
			}
		}
		return Task.CompletedTask;
	}

	/// <inheritdoc cref="IPlayerManager.AdvanceSoundMachineSourceAsync" />
	public Task AdvanceSoundMachineSourceAsync(Guid id, CancellationToken cancellationToken = default)
		=> AdvanceTrackAsync(id, cancellationToken);

	/// <summary>
	/// Advances a player to its next track using the player's current routes.
	/// </summary>
	private async Task AdvanceTrackAsync(Guid id, CancellationToken cancellationToken = default)
	{
		// The current routes are read first and handed through, so the advance plays on the same
		// routes.
		IReadOnlySet<Guid> rotatedRoutes = await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken);

		// Index 0 and a 0 second fade are passed as given.
		await NextTrackAsync(id, 0, rotatedRoutes, cancellationToken, 0f);
	}
}
