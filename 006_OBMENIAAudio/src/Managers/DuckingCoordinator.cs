using Microsoft.Extensions.Logging;

using static OBMENIA.Audio.Interop.BassAot;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Identifies a ducker: a kind plus the id of the owning player.
/// </summary>
public readonly record struct DuckerKey(DuckerKind Kind, Guid OwnerId);

/// <summary>
/// Coordinates volume ducking across the audio graph. A Ducker (microphone,
/// jingle, ...) temporarily attenuates other players. Each target ends up at
/// the minimum factor across all active Duckers touching it, written through
/// to the target's channel volume.
///
/// – Splitter targets are (playerId, zoneId) pairs. The written volume is the
/// player's base volume times the minimum splitter factor.
///
/// – Source targets are player ids. The minimum source factor is written to
/// every source handle of the player, except while the player is
/// crossfading.
/// </summary>
public sealed class DuckingCoordinator
{
    private sealed record SplitterDucker(HashSet<(Guid PlayerId, Guid ZoneId)> Targets, float Factor, int FadeMs);
    private sealed record SourceDucker(HashSet<Guid> PlayerIds, float Factor, int FadeMs);

    /// <summary>
    /// The BASS volume attribute; both set and slide write this one attribute.
    /// </summary>
    private const uint BassAttribVol = 2;

    /// <summary>
    /// Injected resolvers - all optional. Until attached, splitter writes and
    /// source writes find no handle and do nothing.
    /// </summary>
    private Func<Guid, Guid, int>? _getSplitterHandle;
    private Func<Guid, IReadOnlyCollection<Guid>>? _getPlayerZones;
    private Func<Guid, IReadOnlyList<int>>? _getSourceHandles;

    public void Attach(
        Func<Guid, Guid, int>? getSplitterHandle = null,
        Func<Guid, IReadOnlyCollection<Guid>>? getPlayerZones = null,
        Func<Guid, IReadOnlyList<int>>? getSourceHandles = null)
    {
        // Null arguments leave an earlier resolver in place, so resolvers can be attached one at a
        // time.
        if (getSplitterHandle is not null)
            Volatile.Write(ref _getSplitterHandle, getSplitterHandle);
        if (getPlayerZones is not null)
            Volatile.Write(ref _getPlayerZones, getPlayerZones);
        if (getSourceHandles is not null)
            Volatile.Write(ref _getSourceHandles, getSourceHandles);
    }

    private readonly ILogger<DuckingCoordinator> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<DuckerKey, SplitterDucker> _splitterDuckers = [];
    private readonly Dictionary<DuckerKey, SourceDucker> _sourceDuckers = [];
    private readonly Dictionary<Guid, float> _baseGains = [];
    private readonly HashSet<Guid> _crossfadingPlayers = [];

    public DuckingCoordinator(ILogger<DuckingCoordinator> logger) =>
        _logger = logger;

    /// <summary>
    /// Record a player’s current base volume and re-apply it to the player's
    /// splitter in every zone.
    /// </summary>
    public void SetPlayerBaseVolume(Guid playerId, float baseGain)
    {
        // The base gain is stored under the lock, but the zone lookup and handle writes run
        // outside it so resolver callbacks never execute while the lock is held.
        using (_lock.EnterScope()) _baseGains[playerId] = baseGain;
        foreach (var zoneId in ResolveZones(playerId))
            ApplySplitter(playerId, zoneId, 0);
    }

    /// <summary>
    /// Register a splitter-target Ducker. Each target is a
    /// (PlayerId, ZoneId) tuple pointing to a zone splitter handle.
    /// Re-registering the same DuckerKey replaces the previous entry; the
    /// targets of both are re-applied.
    /// </summary>
    public void RegisterSplitterDucker(DuckerKey key, IReadOnlyCollection<(Guid PlayerId, Guid ZoneId)> targets, float factor, int fadeMs)
    {
        HashSet<(Guid, Guid)> previous;
        using (_lock.EnterScope())
        {
            HashSet<(Guid PlayerId, Guid ZoneId)> newTargets = [.. targets];
            // previous starts as the new targets and gains the old ones, so dropped targets are
            // re-resolved back up and new targets are ducked down.
            previous = [.. newTargets];
            if (_splitterDuckers.TryGetValue(key, out var old))
                previous.UnionWith(old.Targets);
            _splitterDuckers[key] = new SplitterDucker(newTargets, factor, fadeMs);
        }

        // Re-registering uses the new fadeMs even for targets the old entry held.
        foreach (var (playerId, zoneId) in previous)
            ApplySplitter(playerId, zoneId, fadeMs);

        _logger.LogDebug("Ducker {Kind}/{Owner} engaged on {Count} splitter target(s) at factor {Factor}",
            key.Kind, key.OwnerId, targets.Count, factor);
    }

    /// <summary>
    /// Release a splitter-target Ducker. Re-resolves the combined factor for
    /// each affected target and writes back the new effective gain.
    /// </summary>
    public void ReleaseSplitterDucker(DuckerKey key)
    {
        SplitterDucker released;
        using (_lock.EnterScope())
        {
            // Releasing an unknown key returns without writing or logging.
            if (!_splitterDuckers.Remove(key, out var old))
                return;
            released = old;
        }

        // The released entry has already left the dictionary, so each target resolves to the
        // minimum of the Duckers that remain, or 1.0 when none do.
        foreach (var (playerId, zoneId) in released.Targets)
            ApplySplitter(playerId, zoneId, released.FadeMs);

        _logger.LogDebug("Ducker {Kind}/{Owner} released from {Count} splitter target(s)",
            key.Kind, key.OwnerId, released.Targets.Count);
    }

    /// <summary>
    /// Register a source-target Ducker. Each target is a player id.
    /// Re-registering the same DuckerKey replaces the previous entry.
    /// </summary>
    public void RegisterSourceDucker(DuckerKey key, IReadOnlyCollection<Guid> playerIds, float factor, int fadeMs)
    {
        HashSet<Guid> previous;
        using (_lock.EnterScope())
        {
            var newTargets = new HashSet<Guid>(playerIds);
            previous = [.. newTargets];
            if (_sourceDuckers.TryGetValue(key, out var old))
                previous.UnionWith(old.PlayerIds);
            _sourceDuckers[key] = new SourceDucker(newTargets, factor, fadeMs);
        }

        // Touch the union so players that stopped targeting this duck also
        // re-resolve (they may still be below 1.0 from another Ducker).
        foreach (var playerId in previous)
            ApplySource(playerId, fadeMs);

        _logger.LogDebug("Ducker {Kind}/{Owner} engaged on {Count} source target(s) at factor {Factor}",
            key.Kind, key.OwnerId, playerIds.Count, factor);
    }

    /// <summary>
    /// Release a source-target Ducker. Each of its players is re-resolved
    /// with the fade the released Ducker was registered with.
    /// </summary>
    public void ReleaseSourceDucker(DuckerKey key)
    {
        SourceDucker ducker;
        using (_lock.EnterScope())
        {
            if (!_sourceDuckers.Remove(key, out var old))
                return;
            ducker = old;
        }

        foreach (var playerId in ducker.PlayerIds)
            ApplySource(playerId, ducker.FadeMs);

        _logger.LogDebug("Ducker {Kind}/{Owner} released from {Count} source target(s)",
            key.Kind, key.OwnerId, ducker.PlayerIds.Count);
    }

    /// <summary>
    /// Suspends source-target writes for this player until
    /// OnCrossfadeCompleted. Splitter ducking still applies.
    /// </summary>
    public void OnCrossfadeStarted(Guid playerId)
    {
        // No write happens here; the source volume stays where it was until completion.
        using (_lock.EnterScope()) _crossfadingPlayers.Add(playerId);
    }

    /// <summary>
    /// Symmetric to OnCrossfadeStarted: lifts the suspension and immediately
    /// applies the source factor currently in force.
    /// </summary>
    public void OnCrossfadeCompleted(Guid playerId)
    {
        bool removed;
        using (_lock.EnterScope()) removed = _crossfadingPlayers.Remove(playerId);
        // Only a player actually marked as crossfading is re-applied, so a stray completion writes
        // nothing.
        if (removed)
            ApplySource(playerId, 0);
    }

    /// <summary>
    /// A player-output connection moved; re-apply the combined factor to the
    /// player's splitter in every zone.
    /// </summary>
    public void OnRoutingChanged(Guid playerId)
    {
        foreach (var zoneId in ResolveZones(playerId))
            ApplySplitter(playerId, zoneId, 0);
    }

    /// <summary>Called when a player is unregistered - force-drop all references.</summary>
    public void ForgetPlayer(Guid playerId)
    {
        SplitterDucker? splitter;
        SourceDucker? source;
        using (_lock.EnterScope())
        {
            _baseGains.Remove(playerId);
            _crossfadingPlayers.Remove(playerId);
            // Only the Microphone splitter entry and the Jingle source entry owned by this player
            // are dropped; other kinds it owns stay registered.
            _splitterDuckers.Remove(new DuckerKey(DuckerKind.Microphone, playerId), out splitter);
            _sourceDuckers.Remove(new DuckerKey(DuckerKind.Jingle, playerId), out source);
            // Targets are edited in place through the records' HashSets, which stay reachable only
            // through these dictionaries.
            foreach (var (_, ducker) in _splitterDuckers)
                ducker.Targets.RemoveWhere(t => t.PlayerId == playerId);
            foreach (var (_, ducker) in _sourceDuckers)
                ducker.PlayerIds.Remove(playerId);
        }

        if (splitter is not null)
            foreach (var (targetPlayerId, zoneId) in splitter.Targets)
                ApplySplitter(targetPlayerId, zoneId, splitter.FadeMs);
        if (source is not null)
            foreach (var targetPlayerId in source.PlayerIds)
                ApplySource(targetPlayerId, source.FadeMs);
    }

    // --- splitter target path ---

    private void ApplySplitter(Guid playerId, Guid zoneId, int fadeMs)
    {
        // A missing resolver and a handle of 0 are both treated as no splitter and skip the write.
        var handle = Volatile.Read(ref _getSplitterHandle)?.Invoke(playerId, zoneId) ?? 0;
        if (handle == 0) return; // no splitter stream open
        float gain;
        using (_lock.EnterScope())
        {
            // A player with no recorded base volume is treated as 1.0.
            var baseGain = _baseGains.TryGetValue(playerId, out var b) ? b : 1.0f;
            // Example: base 0.8 with Duckers at 0.5 and 0.3 on this pair gives 0.8 × 0.3 = 0.24.
            gain = baseGain * MinSplitterFactorLocked(playerId, zoneId);
        }
        Write(handle, gain, fadeMs);
    }

    private float MinSplitterFactorLocked(Guid playerId, Guid zoneId)
    {
        // Factors only pull the value down from 1.0; a factor above 1.0 never raises it.
        var min = 1.0f;
        foreach (var (_, ducker) in _splitterDuckers)
            if (ducker.Targets.Contains((playerId, zoneId)) && ducker.Factor < min)
                min = ducker.Factor;
        return min;
    }

    // --- source target path ---

    private void ApplySource(Guid playerId, int fadeMs)
    {
        // Writes are suspended while the player is crossfading.
        using (_lock.EnterScope())
            if (_crossfadingPlayers.Contains(playerId))
                return;

        // The source resolver runs outside the lock, which is why the crossfade check is repeated
        // below.
        var handles = Volatile.Read(ref _getSourceHandles)?.Invoke(playerId) ?? [];
        if (handles.Count == 0) return; // no source live yet

        float factor;
        using (_lock.EnterScope())
        {
            // Re-check under both the crossfade flag and the ducker state: the suppression may
            // have started during the resolver call, and the factor must be the one in force
            // now. OnCrossfadeCompleted re-applies immediately after removing the flag, so a
            // release cannot be lost in the other order.
            if (_crossfadingPlayers.Contains(playerId))
                return;

            // Unlike splitter targets, source writes carry no base gain, only the minimum factor.
            factor = MinSourceFactorLocked(playerId);
        }

        // Same factor and fade for every handle of the player.
        foreach (var handle in handles)
            Write(handle, factor, fadeMs);
    }

    private float MinSourceFactorLocked(Guid playerId)
    {
        var min = 1.0f;
        foreach (var (_, ducker) in _sourceDuckers)
            if (ducker.PlayerIds.Contains(playerId) && ducker.Factor < min)
                min = ducker.Factor;
        return min;
    }

    // --- helpers ---

    private List<Guid> ResolveZones(Guid playerId)
    {
        var resolver = Volatile.Read(ref _getPlayerZones);
        if (resolver is null) return [];
        // The resolver's collection is copied so later changes to it don't affect this iteration.
        return [.. resolver(playerId)];
    }

    /// <summary>
    /// Write the volume attribute. Positive fadeMs slides the attribute over
    /// that time; zero sets it immediately.
    /// </summary>
    private void Write(int handle, float value, int fadeMs)
    {
        // A zero or negative fadeMs sets the value at once; only a positive value slides.
        var ok = fadeMs > 0
            ? ChannelSlideAttribute(handle, BassAttribVol, value, (uint)fadeMs)
            : ChannelSetAttribute(handle, BassAttribVol, value);
        if (!ok)
            _logger.LogWarning("Failed to set ducking volume {Value} on channel {Handle}: BASS error {Error}",
                value, handle, ErrorGetCode());
    }
}
