using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Player lifecycle, transport and licence gates. Every source gate is a delegate that is consulted
/// when a player is built.
/// </summary>
public interface IPlayerManager
{
    /// <summary>
    /// Playback gate; IsPlaybackLicensed reports its current result.
    /// </summary>
    void SetPlaybackLicenseCheck(Func<bool> isLicensed);
    /// <summary>
    /// True when the Playback capability is currently licensed — the state
    /// <see cref="SetPlaybackLicenseCheck"/> reports. The STEALTH gate reads
    /// it: the kill notice may only close Playback when the signed
    /// license predicate says so, not on the compiled default-on fallback.
    /// </summary>
    bool IsPlaybackLicensed { get; }

    /// <summary>
    /// Gates Listen to device — wide-open process capture of arbitrary system audio.
    /// An OPERATING FEE: gated by the signed license only, so a spoofed activation
    /// must never unlock it (the Debug relaxation that covers everything else does
    /// not apply). When unset, a player bound to a device is refused at build time.
    /// </summary>
    void SetDeviceLoopbackLicenseCheck(Func<bool> isLicensed);
    /// <summary>
    /// Gates Listen to application — constrained capture scoped to one process —
    /// independently of the broader device source, because the two carry different
    /// monetisation. Like that source it is an OPERATING FEE, gated by the signed
    /// license only (the Debug relaxation never unlocks it). When unset, a player
    /// bound to an application is refused at build time.
    /// </summary>
    void SetProcessLoopbackLicenseCheck(Func<bool> isLicensed);
    /// <summary>
    /// Gates an AirPlay player — a receiver iPhones can play through. Like the other
    /// source gates it is an OPERATING FEE, gated by the signed license only (the
    /// Debug relaxation never unlocks it); untick the "AirPlay" feature on the
    /// activation server to take the source away. Unset, an AirPlay player is
    /// refused at build time.
    /// </summary>
    void SetAirPlayLicenseCheck(Func<bool> isLicensed);
    /// <summary>
    /// Gates the Sound Machine source. Signed-license gate, like the other sources,
    /// with no debug bypass. Unset, building a Sound Machine player is a hard fail,
    /// so the controller's cold-start gate never enabled it — or every takeover.
    /// </summary>
    void SetSoundMachineLicenseCheck(Func<bool> isLicensed);
    /// <summary>
    /// Sets how many AirPlay players may run at once — the licence's
    /// <c>BaseLimits.AirPlay</c>. The source is an OPERATING FEE gated on the signed
    /// licence alone (never the Debug bypass), so a spoofed activation cannot buy extra
    /// receivers. The Host wires this to the CACHED licence payload: a mid-life re-stamp
    /// can repaint the flag in the file, but nothing reads the payload until restart —
    /// the source's gate triad rides the capability set, which a re-stamp does not
    /// change. Unset, the ceiling is 0 and AirPlay cannot run.
    /// </summary>
    void SetAirPlayLimit(Func<int> maxAirPlayPlayers);
    /// <summary>The current AirPlay-player ceiling (<see cref="SetAirPlayLimit"/>).</summary>
    int MaxAirPlayPlayers { get; }
    /// <summary>
    /// How many AirPlay players could run now — for the Studio UI's limit line, so a
    /// site can see how many of the allowance are in use. A player counts from the
    /// moment its configuration is accepted, running or not: the limit is paid for by
    /// having the endpoint, not by playing.
    /// </summary>
    int AirPlayPlayerCount { get; }

    /// <summary>
    /// Read-only accessors; GetByIdAsync returns null for an unknown id.
    /// </summary>
    Task<IReadOnlyList<Player>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<Player?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike RestoreAsync, creating a player does not load it.
    /// </summary>
    Task<Player> CreateAsync(Player player, CancellationToken cancellationToken = default);
    /// <summary>
    /// Re-saves a deleted player from its snapshot — the player-delete undo.
    /// Unlike <see cref="CreateAsync"/> it loads the player when restored as
    /// active, so its bindings, routes and allocations are back and unallocated
    /// route rows rehydrate, exactly as at a fresh startup load.
    /// </summary>
    Task<Player> RestoreAsync(Player player, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves the player record. Narrow changes such as mode, playlist or input source have their
    /// own methods.
    /// </summary>
    Task UpdateAsync(Player player, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deleting a player also drops the player row that referenced its owned transient playlist.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Transport calls take the player id; a player that is not loaded has no stream for these to
    /// act on.
    /// </summary>
    Task PlayAsync(Guid id, CancellationToken cancellationToken = default);
    Task PauseAsync(Guid id, CancellationToken cancellationToken = default);
    Task StopAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Seeking takes a Duration from the start of the current track.
    /// </summary>
    Task SeekAsync(Guid id, Duration position, CancellationToken cancellationToken = default);
    /// <summary>
    /// Moves to the next track; use AdvanceSoundMachineSourceAsync to step a Sound Machine session.
    /// </summary>
    Task NextTrackAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sound Machine like/unlike for the player's session: the feature check, the
    /// shared like-track flip, and the end-to-back strategy edit, so the panel's
    /// toggle never needs to know what a session is. Returns whether the feature is
    /// licenced; false for anything but a Sound Machine player.
    /// </summary>
    Task<bool> ToggleSoundMachineLikeAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sound Machine dislike for each playlist source one by one: reject the source's
    /// current track, start the source's next one, and trim any source that can no
    /// longer afford another turn-fresh track off every playlist it feeds. The queue
    /// holds no audition to discard — it builds one decode ahead, not a list ahead —
    /// and the buffer keeps playing, so nothing here can leave a source silent.
    /// </summary>
    Task<SoundMachineDislikeResult> DislikeSoundMachineTrackAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Steps the player's Sound Machine session to its next source. Manual only — a
    /// source ending never advances, it crossfades onto the same source's next turn.
    /// The comparison runs on the player's control thread, where every step lives.
    /// </summary>
    Task AdvanceSoundMachineSourceAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Moves to the previous track of the player's playlist.
    /// </summary>
    Task PreviousTrackAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Go to a track by its playlist index; this overload does not take startPlayback.
    /// </summary>
    Task GotoTrackAsync(Guid id, int trackIndex, CancellationToken cancellationToken = default);
    /// <summary>
    /// startPlayback decides whether the jump also begins playing or only moves the position.
    /// </summary>
    Task GotoTrackAsync(Guid id, int trackIndex, bool startPlayback, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns nothing; AssignPlaylistAsync returns the playlist actually applied, which matters
    /// for daily selectors.
    /// </summary>
    Task SetPlaylistAsync(Guid id, Guid playlistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Assign a playlist selector to a player. Daily playlist sets never
    /// rebind a live session mid-day — the response carries the playlist the
    /// player is set to, which the panel adopts instead of its own estimate.
    /// </summary>
    Task<Guid> AssignPlaylistAsync(Guid id, Guid playlistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Change a player's source <em>mode</em> (playlist / ASIO input / audio/video input).
    /// Row-only change, no session rebuild — for the server's full-record save. Returns the
    /// player's effective playlist afterwards, so a daily selector mapped to the time that
    /// leaves the player unchanged is still adopted when the machine clock crosses it.
    /// </summary>
    Task<Guid> SetPlayerModeAsync(Guid id, PlaybackMode mode, CancellationToken cancellationToken = default);

    /// <summary>
    /// channelIndex is 0-based, matching the ASIO channel convention used elsewhere; isStereoInput
    /// selects a channel pair rather than one channel.
    /// </summary>
    Task SetInputSourceAsync(Guid id, Guid newInputDeviceId, int channelIndex, bool isStereoInput, CancellationToken cancellationToken = default);

    /// <summary>
    /// Called when a playlist becomes empty, so players bound to it stop holding a stream with
    /// nothing to play.
    /// </summary>
    Task UnloadPlayersForEmptyPlaylistAsync(Guid playlistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The UI "Run" action. Routes the player to the given zones first, then
    /// wakes it up if its transport says it should be running — no-op on a
    /// stopped or daily-parked player, so the route never runs unheard.
    ///
    /// The route-then-play ordering is owned here and nowhere else: StreamZone
    /// initialization may bring an uncommanded player HardMuted backstop-first
    /// (a licence restart must never start audio), so the CALLER deciding to
    /// run must not also decide the order — a wake issued first would play
    /// into a still-unrouted player for the whole route duration.
    /// </summary>
    Task AttachToZonesAsync(Guid id, IEnumerable<Guid> zoneIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-derive and realize a live player's output stage pipeline after a
    /// state change its pipeline depends on — unmute — for the control panel's
    /// button-press path. Non-stream directions bind to zone mixers and expire
    /// per playback state; all four directions are exercised live cold-to-hot.
    /// </summary>
    Task ReapplyPlayerOutputAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs <paramref name="action"/> holding the input probe of every active
    /// player bound to the given ASIO device on an ASIO input channel, passing
    /// that set of held channels.
    ///
    /// The caller reopens the device's <c>BASS_ASIO</c> wrapper under this hold:
    /// BASS's internal BASS_Init/BASS_Free while a probe is live attaches to its
    /// inputs (CreateRecord with SINGLE|DIRECTIONONLY), and dispose/recreate
    /// ping-pongs that — so the caller captures the held set BEFORE reopening
    /// and unions it with the post-reopen authority read (GetAsioZoneOutputs).
    /// Used by the zone editor around its ASIO reopen so the rebuild neither
    /// misses live attachments nor orphans any.
    ///
    /// The other teardown boundary is ShutdownAsync's ordering — it invokes
    /// this once per ASIO device around that device's last mixer removal.
    ///
    /// The evidence owners' holds are held for the duration, then released —
    /// probes re-acquire lazily. Input-sibling players are skipped: never
    /// probed today (the PMOVE group has none), so nothing to hold.
    ///
    /// Expected exceptions (hold-drain tripwire backstops): any gate hold —
    /// the iDevice gate is held across PMOVE's moves and burst-clock phases,
    /// and a player gate hold blocks probe reacquire — or a dependent
    /// executing under a held probe, so the drain does not fire when these
    /// sites change.
    /// </summary>
    T RunWithAsioInputsHeld<T>(
        int asioDeviceIndex,
        Func<IReadOnlySet<int>, T> action);

    /// <summary>
    /// The counterpart of AttachToZonesAsync; it only removes routes and does not stop the player.
    /// </summary>
    Task DetachFromZonesAsync(Guid id, IEnumerable<Guid> zoneIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Updates the positions of all players in one call rather than for each player.
    /// </summary>
    Task UpdatePositionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when the player has no loaded track whose duration is known.
    /// </summary>
    Task<Duration?> GetDurationAsync(Guid id, CancellationToken cancellationToken = default);

    // --- Source Registration API ---

    /// <summary>
    /// Get all active player streams (playerId → BASS handle).
    /// </summary>
    IReadOnlyDictionary<Guid, int> GetActivePlayerStreams();

    /// <summary>
    /// Gets the input channel (device index, channel index) for a loaded player's ASIO input.
    /// </summary>
    (int DeviceIndex, int ChannelIndex)? GetAsioInputInfo(Guid playerId);

    /// <summary>
    /// Gets the output mixer handle for a player if it's loaded.
    /// </summary>
    int GetOutputMixerHandle(Guid playerId);

    /// <summary>
    /// Gets all currently-loaded source handles for a player: its primary path handle
    /// (re-slotted while resident — an iDevice bridge player while streaming) plus the
    /// outgoing player's slot while a crossfade runs (in process, never collides with a
    /// zone's process-local ids). Post-rework there is no companion group — source pairs
    /// (PMOVE) share ONE engine per player via the fixed-identity swap. Empty when none are
    /// loaded. Used to detach a player's loaded sources from its mixer(s) in bulk (routes
    /// untouched).
    /// </summary>
    IReadOnlyList<int> GetPlayerSourceHandles(Guid playerId);

    /// <summary>
    /// The iDevice settle artwork the player's session last published — the
    /// image decoration and the publication's metadata read whatever the
    /// client last observed. Bytes and stream type; never null part-way.
    /// Null when the player is not loaded or has published none. Never
    /// touches the engine.
    /// </summary>
    (byte[] Bytes, string ContentType)? GetAirPlayArtwork(Guid playerId);

    /// <summary>
    /// Updates an AirPlay player's advertised name and bounces its receiver so the
    /// change goes out in the Zeroconf record — the record is minted once per loaded
    /// player, so a renamed player otherwise keeps advertising under its old name.
    /// Idle players advertise under the new name the next time they load. Throws
    /// <c>ArgumentException</c> for a name Core's own rules refuse — the same text the
    /// panel shows beside the build's validator's trim rules; empty is not an error,
    /// it clears the override to the zone's name.
    /// </summary>
    Task SetAirPlayNameAsync(Guid id, string? airPlayName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an AirPlay player's advertised password and bounces its receiver when
    /// the change is live; an idle player advertises under the new password when it
    /// next loads. Empty text clears the gate. Throws
    /// <c>ArgumentException</c> for a password the build's trim rules refuse — the
    /// same text the panel shows beside the validator.
    /// </summary>
    Task SetAirPlayPasswordAsync(Guid id, string? password, CancellationToken cancellationToken = default);
}
