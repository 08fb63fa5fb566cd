using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Owns the player-to-zone routing matrix and the zone, splitter and metering mixer handles behind
/// it.
/// </summary>
public interface IMatrixRouter
{
    /// <summary>
    /// startPaused routes the player without letting audio reach the zones yet, so a later play is
    /// the first audible moment.
    /// </summary>
    Task RouteAsync(Guid playerId, IEnumerable<Guid> zoneIds, bool startPaused = false, CancellationToken cancellationToken = default);
    Task UnrouteAsync(Guid playerId, IEnumerable<Guid> zoneIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes every zone route of one player; the zone-side counterpart is ClearZoneRoutesAsync.
    /// </summary>
    Task ClearPlayerRoutesAsync(Guid playerId, CancellationToken cancellationToken = default);
    Task ClearZoneRoutesAsync(Guid zoneId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Clears the routes of all players at once, leaving zones and mixers in place.
    /// </summary>
    Task ClearAllPlayerRoutesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlySet<Guid>> GetPlayerRoutesAsync(Guid playerId, CancellationToken cancellationToken = default);
    Task<IReadOnlySet<Guid>> GetZoneRoutesAsync(Guid zoneId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Snapshot keyed by player id, each value the set of zone ids that player feeds.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlySet<Guid>>> GetMatrixAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Replaces the whole matrix with the given routes rather than merging them in, so a player
    /// left out ends with no routes.
    /// </summary>
    Task SetMatrixAsync(IDictionary<Guid, IEnumerable<Guid>> routes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the router mixers; ReapplyZoneRoutesAsync is a no-op for a device until this has run
    /// for it.
    /// </summary>
    Task InitializeMixersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Refused when IsDeviceOutputRunning is true for the device, so check that first before
    /// snapshotting routes to restore.
    /// </summary>
    Task RebuildDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Does the given device currently have a freshly built, audible output chain —
    /// a router mixer gated open, or an ASIO output running? The SAME predicate
    /// <see cref="RebuildDeviceAsync"/> uses to refuse rebuilding a healthy chain,
    /// and the one its callers must consult rather than restating the mixer-existence
    /// check at every call site. True means a rebuild is refused, and the caller must
    /// not snapshot routes to restore afterwards.
    ///
    /// Pure query: touches no driver and holds no lock — but it reads unsynchronised
    /// dictionaries, so MUST be called on a Router Command Loop continuation (from
    /// <see cref="ReapplyZoneRoutesAsync"/>'s action), never from a UI/request thread
    /// — a concurrent rebuild's enumeration would throw.
    /// </summary>
    bool IsDeviceOutputRunning(Guid deviceId);

    /// <summary>
    /// A Sound Machine path that is starting up: adopt ready zone splitters per
    /// target zone, keyed by zone ID. Publication-only — the zone mixer
    /// is never touched.
    /// </summary>
    Task AdoptSplittersAsync(Guid playerId, IDictionary<Guid, int> splitters, CancellationToken cancellationToken = default);

    /// <summary>
    /// Shuts down the matrix router — frees the BASS_Mixers source mixers and
    /// removes their ChannelStopped handlers.
    /// </summary>
    Task ShutdownAsync(CancellationToken cancellationToken = default);

    // Zone Mixer Access
    int GetZoneMixerHandle(Guid zoneId);
    /// <summary>
    /// Zone id to BASS mixer handle; a zone without a built mixer has no entry.
    /// </summary>
    IReadOnlyDictionary<Guid, int> GetZoneMixers();

    /// <summary>
    /// Stream zones bring their own mixer handle and register it here instead of having the router
    /// build one.
    /// </summary>
    void RegisterStreamZone(Zone zone, int mixerHandle);
    void UnregisterStreamZone(Guid zoneId);

    /// <summary>
    /// All routable output bindings of the given device. Lists individual ASIO channel mixers plus regular output mixers.
    /// </summary>
    IReadOnlyList<AsioZoneOutput> GetAsioZoneOutputs(Guid deviceId);

    /// <summary>
    /// Every ASIO zone: its ASIO device index, first output channel and stereo flag.
    /// </summary>
    IReadOnlyDictionary<Guid, (int DeviceIndex, int ChannelOffset, bool IsStereo)> GetAsioZoneInfo();

    /// <summary>
    /// Removes the zone's mixer and splitter from the gateway's topology and
    /// frees them at the router's own prune moment. The zone's outputs, players'
    /// routes to it, and its rectangle ledger are left untouched — unlike delete,
    /// which clears routes first. Callers (the zone editor) remap the routes of
    /// the zone's sources themselves before calling this.
    /// </summary>
    Task RemoveZoneMixerAsync(Guid zoneId, CancellationToken cancellationToken = default);

    /// <summary>
    /// All zone splitter handles for a zone (shared mixers, keyed by zoneId|playerId).
    /// </summary>
    IReadOnlyList<int> GetZoneSplitterHandles(Guid zoneId);

    /// <summary>
    /// The (playerId, zoneId) keys of all zone splitters for a zone, so the
    /// caller can locate matching velocity toggles when removing a player.
    /// </summary>
    IReadOnlyList<(Guid PlayerId, Guid ZoneId)> GetZoneSplitterPairs(Guid zoneId);

    /// <summary>
    /// Re-attach a Stream zone's mixer into the current gateway/backend
    /// topology, bracketed by that device's rebuild gate, and leave its routes
    /// consistent. The per-zone counterpart of <see cref="RebuildDeviceAsync"/>
    /// for the Stream zone-edit churn (BASS_ERROR_DEVICE on rebuild): funneled
    /// through the Router Command Loop, and a no-op when the device's router
    /// mixers are not initialized (startup-owned).
    /// </summary>
    Task ReapplyZoneRoutesAsync(Guid zoneId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Zones carrying something playing on one of the given players — direct or
    /// via a splitter — whose stage pipeline is ready or live, whatever the
    /// playback state: the recovery set for a live license restore, whose
    /// resumes can adopt zones whose gates a Pause never closed.
    /// </summary>
    IReadOnlySet<Guid> GetZonesFedByPlayers(IReadOnlySet<Guid> playerIds);

    /// <summary>
    /// Per-player metering tap handles for all active player mixers.
    /// Used by the player level metering stream to tap audio without interfering with playback.
    /// Keys are player IDs; values are the BASS meter handles.
    /// </summary>
    IReadOnlyDictionary<Guid, int> GetPlayerMeteringHandles();
}
