/*
 * Manages audio zones from four places: stored zone definitions, the live zones that the audio
 * engine reports per device, the engine's offline zones, and the stream host's zones. It also
 * pushes gain, mute, a 10-band EQ and a compressor onto each zone's BASS mixer. Create, update and
 * delete first validate channel spans and write the store, then realize device zones or sync
 * stream zones, then apply audio settings to whatever mixer the matrix router now reports. Setters
 * change the live Zone and its mixer under one shared lock, then persist to the store on a
 * background task. FX handles are cached per zone together with the mixer they were created on.
 * The caches are cleared wherever a mixer is removed or a stream chain is rebuilt, so the next
 * apply builds fresh FX.
 */
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Core.Utils;

namespace OBMENIA.Audio.Managers;

public sealed class ZoneManager : IZoneManager
{
    /// <summary>
    /// Attribute id passed to BassAot.ChannelSetAttribute to set a stream zone's gain; device zones
    /// use the ManagedBass Volume attribute instead.
    /// </summary>
    private const uint BassAttribVolDsp = 19;

    private readonly ILogger<ZoneManager> logger;
    private readonly IMatrixRouter matrixRouter;
    private readonly IAudioEngine audioEngine;
    private readonly IZoneDefinitionStore definitionStore;
    private readonly IEventPublisher eventPublisher;
    private readonly IStreamZoneHost streamZoneHost;
    /// <summary>
    /// Guards the live Zone objects and both FX caches. System.Threading.Lock lets the same thread
    /// re-enter, and the setters rely on that: they call the Apply methods, which lock again while
    /// the outer lock is still held.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Replaced wholesale by SetSettings and starts as default settings. It is read for
    /// StrictZoneChannels during validation and for VolumeScale when volume is converted to linear
    /// gain.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Per zone, holds the mixer the EQ FX were attached to and the ten FX handles. An entry is
    /// reused only while the router still reports that same mixer handle for the zone.
    /// </summary>
    private readonly Dictionary<Guid, (int MixerHandle, int[] EqHandles)> _zoneEqHandles = new();
    /// <summary>
    /// Per zone, holds the mixer and the single compressor FX handle on it. It follows the same
    /// reuse rule as the EQ cache.
    /// </summary>
    private readonly Dictionary<Guid, (int MixerHandle, int CompHandle)> _zoneCompHandles = new();

    /// <summary>
    /// Returns the license cap, where zero means unlimited, which is the default until SetZoneLimit
    /// supplies a delegate. It is evaluated on every check, so a changed license takes effect
    /// without another call.
    /// </summary>
    private Func<int> _maxZones = () => 0;

    public ZoneManager(ILogger<ZoneManager> logger, IMatrixRouter matrixRouter, IAudioEngine audioEngine, IZoneDefinitionStore definitionStore, IEventPublisher eventPublisher, IStreamZoneHost streamZoneHost)
    {
        this.logger = logger;
        this.matrixRouter = matrixRouter;
        this.audioEngine = audioEngine;
        this.definitionStore = definitionStore;
        this.eventPublisher = eventPublisher;
        this.streamZoneHost = streamZoneHost;

        // Registers for chain rebuilds so that stream zones get their routes and audio settings
        // restored after the host replaces their processing chain.
        streamZoneHost.SetChainRebuiltCallback(HandleStreamChainRebuiltAsync);
    }

    /// <summary>
    /// The cached FX handles belong to the old chain, so they are dropped first; the reapply below
    /// then creates new FX instead of setting parameters on stale handles. Routes are restored
    /// before volume, EQ and compressor.
    /// </summary>
    private async Task HandleStreamChainRebuiltAsync(Guid zoneId)
    {
        lock (_lock)
        {
            _zoneEqHandles.Remove(zoneId);
            _zoneCompHandles.Remove(zoneId);
        }

        await matrixRouter.ReapplyZoneRoutesAsync(zoneId).ConfigureAwait(false);
        await ReapplyZoneAudioAsync(zoneId).ConfigureAwait(false);
    }

    /// <summary>
    /// Affects later validations and volume conversions only; settings already pushed to mixers are
    /// not recomputed.
    /// </summary>
    public void SetSettings(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Rejects null. The delegate is stored, not evaluated, so the cap is read again at every
    /// enforcement.
    /// </summary>
    public void SetZoneLimit(Func<int> maxZones)
    {
        ArgumentNullException.ThrowIfNull(maxZones);
        _maxZones = maxZones;
    }

    /// <summary>Maximum zones the current license allows (0 = unlimited).</summary>
    public int MaxZones => _maxZones();

    /// <summary>Throws when creating <paramref name="adding"/> more zones would exceed the license cap.</summary>
    private async Task EnforceZoneLimitAsync(int adding, CancellationToken cancellationToken)
    {
        // Example: with max 5 and 4 stored definitions, adding 1 passes (total 5) but adding 2
        // throws (6 > 5). The count covers every stored definition, stream zones included.
        var max = _maxZones();
        if (max <= 0) return; // unlimited license (or limiting disabled)

        var current = (await definitionStore.GetAllAsync(cancellationToken).ConfigureAwait(false)).Count;
        if (current + adding > max)
        {
            logger.LogWarning("Zone creation blocked: {Current} zone(s) exist, {Adding} requested, license allows {Max}", current, adding, max);
            throw new InvalidOperationException(
                $"This license is limited to {max} zone{(max == 1 ? "" : "s")}. " +
                $"You have {current}. Upgrade your license to add more zones.");
        }
    }

    /// <summary>
    /// Gathers zones in this order: each engine device's zones, then the engine's offline zones,
    /// then stream zones. The device list is waited on synchronously, so the returned task is
    /// already complete.
    /// </summary>
    public Task<IReadOnlyList<Zone>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var zones = new List<Zone>();
        var devices = audioEngine.GetDevicesAsync(cancellationToken).Result;

        foreach (var device in devices)
            zones.AddRange(device.Zones);

        // Offline zones + stream zones.
        zones.AddRange(audioEngine.GetOfflineZones());
        zones.AddRange(streamZoneHost.GetZones());

        return Task.FromResult<IReadOnlyList<Zone>>(zones);
    }

    /// <summary>
    /// Searches devices first, then offline zones, then stream zones, and returns the first match
    /// or null. The lookup is synchronous, like GetAllAsync.
    /// </summary>
    public Task<Zone?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var devices = audioEngine.GetDevicesAsync(cancellationToken).Result;

        foreach (var device in devices)
        {
            var zone = device.Zones.FirstOrDefault(z => z.Id == id);
            if (zone != null)
                return Task.FromResult<Zone?>(zone);
        }

        return Task.FromResult(
            audioEngine.GetOfflineZones().FirstOrDefault(z => z.Id == id) ??
            streamZoneHost.GetZone(id));
    }

    /// <summary>
    /// Searches devices and then the stream host but skips offline zones. The setters therefore see
    /// an offline zone as not live and fall back to the DefinitionExists check, persisting the
    /// change without touching a mixer.
    /// </summary>
    private Zone? FindZone(Guid id, CancellationToken cancellationToken)
    {
        var devices = audioEngine.GetDevicesAsync(cancellationToken).Result;
        return devices.SelectMany(d => d.Zones).FirstOrDefault(z => z.Id == id) ??
               streamZoneHost.GetZone(id);
    }

    /// <summary>
    /// Blocks on the store to test whether a persisted definition has this id. This lets setters
    /// accept a zone that exists only in storage.
    /// </summary>
    private bool DefinitionExists(Guid id) =>
        definitionStore.GetAllAsync().GetAwaiter().GetResult().Any(d => d.Id == id);

    /// <summary>All persisted zone definitions.</summary>
    public Task<IReadOnlyList<ZoneDefinition>> GetDefinitionsAsync(CancellationToken cancellationToken = default) =>
        definitionStore.GetAllAsync(cancellationToken);

    /// <summary>
    /// The order matters. License and channel checks run before anything is written, and the
    /// definition is stored before realize or sync so those steps can see it; only then is the live
    /// zone looked up and configured. Stream zones go through the host. Other zones are realized
    /// only if the engine is initialized; otherwise the returned zone may be unassigned.
    /// </summary>
    public async Task<Zone> CreateAsync(ZoneDefinition definition, CancellationToken cancellationToken = default)
    {
        await EnforceZoneLimitAsync(1, cancellationToken).ConfigureAwait(false);
        await ValidateDefinitionAsync(definition, cancellationToken).ConfigureAwait(false);

        await definitionStore.UpsertAsync(definition, cancellationToken).ConfigureAwait(false);

        if (definition.Kind == ZoneKind.Stream)
        {
            await streamZoneHost.SyncAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (audioEngine.IsInitialized)
        {
            await audioEngine.RealizeZonesAsync(cancellationToken).ConfigureAwait(false);
        }

        return await FinalizeCreatedAsync(definition, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Create several zones in one go: a single enforcement pass against the license limit, every
    /// definition validated together (so two new zones can't claim the same channel), one realize
    /// pass, and one created event per zone.
    /// </summary>
    public async Task<IReadOnlyList<Zone>> CreateManyAsync(IReadOnlyList<ZoneDefinition> definitions, CancellationToken cancellationToken = default)
    {
        // An empty batch returns at once, with no license check, store access or event.
        if (definitions.Count == 0) return Array.Empty<Zone>();

        // The whole batch is checked against the cap at once, so a batch that would overshoot
        // creates none of its zones.
        await EnforceZoneLimitAsync(definitions.Count, cancellationToken).ConfigureAwait(false);

        // Channels claimed by the batch itself: Strict-mode overlap checks need these so two new
        // zones cannot both claim a channel that the store does not know about yet.
        var batchChannels = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        // Each definition is validated against the store and against channels already claimed by
        // earlier batch members, then adds its own channels. With strict mode off, the map stays
        // empty and only the range checks apply.
        foreach (var definition in definitions)
        {
            await ValidateDefinitionAsync(definition, cancellationToken, batchChannels).ConfigureAwait(false);
            if (_settings.StrictZoneChannels)
            {
                // Keys are device names compared ordinally, the same comparison
                // ValidateDefinitionAsync uses for DeviceKey.
                if (!batchChannels.TryGetValue(definition.DeviceKey, out var channels))
                    batchChannels[definition.DeviceKey] = channels = new HashSet<int>();
                channels.UnionWith(ChannelsOf(definition));
            }
        }

        // Stores nothing until every member has passed validation, so a rejected member leaves the
        // store unchanged.
        foreach (var definition in definitions)
            await definitionStore.UpsertAsync(definition, cancellationToken).ConfigureAwait(false);

        // Runs one realize pass for all device zones and one host sync for all stream zones,
        // rather than one of each per definition as repeated CreateAsync calls would.
        if (definitions.Any(d => d.Kind != ZoneKind.Stream) && audioEngine.IsInitialized)
            await audioEngine.RealizeZonesAsync(cancellationToken).ConfigureAwait(false);
        if (definitions.Any(d => d.Kind == ZoneKind.Stream))
            await streamZoneHost.SyncAsync(cancellationToken).ConfigureAwait(false);

        // Finalizes in input order, which raises one created event per zone and returns zones
        // aligned with the input list.
        var zones = new List<Zone>(definitions.Count);
        foreach (var definition in definitions)
            zones.Add(await FinalizeCreatedAsync(definition, cancellationToken).ConfigureAwait(false));

        return zones;
    }

    /// <summary>Apply the assigned zone's mixer settings and announce creation.</summary>
    private async Task<Zone> FinalizeCreatedAsync(ZoneDefinition definition, CancellationToken cancellationToken)
    {
        // Tries the live lookups in turn. If none knows the id yet, it builds a zone from the
        // definition with an empty device id and IsAssigned false, so callers still receive a
        // Zone.
        var created = await GetByIdAsync(definition.Id, cancellationToken).ConfigureAwait(false)
                      ?? streamZoneHost.GetZone(definition.Id)
                      ?? audioEngine.GetOfflineZones().FirstOrDefault(z => z.Id == definition.Id)
                      ?? definition.ToZone(Guid.Empty, isAssigned: false);

        // Only assigned zones have a mixer to configure; unassigned ones receive their settings
        // later through the reapply paths.
        if (created.IsAssigned)
        {
            ApplyVolumeToMixer(created.Id, created.Volume, created.IsMuted, created.IsStereo, created.Kind);
            ApplyEqualizerToMixer(created.Id, created.Equalizer);
            ApplyCompressorToMixer(created.Id, created.Compressor);
        }

        // The publish task is not awaited, so creation returns without waiting for subscribers.
        eventPublisher.PublishAsync(new ZoneCreatedEvent { ZoneId = definition.Id });

        logger.LogInformation(
            "Created zone '{Name}' ({Id}) on device key '{Device}' channel {Channel} (stereo={Stereo}, assigned={Assigned})",
            definition.Name, definition.Id, definition.DeviceKey, definition.ChannelIndex, definition.IsStereo, created.IsAssigned);

        return created;
    }

    /// <summary>
    /// Validate a definition's channel span: in-range for the device and,
    /// when <see cref="AppSettings.StrictZoneChannels"/> is on, free of existing zones and of any
    /// batch-mates in <paramref name="batchChannels"/>.
    /// </summary>
    private async Task ValidateDefinitionAsync(
        ZoneDefinition definition,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, HashSet<int>>? batchChannels = null)
    {
        // Stream zones have no device channels. StreamZoneValidator checks them against all stored
        // definitions, and the channel rules below are skipped.
        if (definition.Kind == ZoneKind.Stream)
        {
            var existingZones = await definitionStore.GetAllAsync(cancellationToken).ConfigureAwait(false);
            StreamZoneValidator.Validate(definition, existingZones);
            return;
        }

        if (definition.ChannelIndex < 0)
            throw new InvalidOperationException($"Zone '{definition.Name}': channel index must be >= 0.");
        // Stereo pairs must start on an even index. Example: index 3 is rejected and reported as
        // channel 4, because messages use one-based numbers; index 2 is accepted as the pair 3-4.
        if (definition.IsStereo && definition.ChannelIndex % 2 != 0)
            throw new InvalidOperationException(
                $"Zone '{definition.Name}': a stereo zone must start on an even channel (1-2, 3-4, …), " +
                $"not channel {definition.ChannelIndex + 1}.");

        // The device is matched by name against DeviceKey. If no reported device has that name,
        // the range check is skipped and the definition can still be stored.
        var device = (await audioEngine.GetDevicesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(d => string.Equals(d.Name, definition.DeviceKey, StringComparison.Ordinal));

        if (device != null)
        {
            // Example: on an 8-channel device, stereo at index 6 gives last 7 and fits; stereo at
            // index 8 gives last 9 and throws with span "8+9".
            var last = definition.ChannelIndex + (definition.IsStereo ? 1 : 0);
            if (last >= device.ChannelCount)
            {
                var span = definition.IsStereo ? $"{definition.ChannelIndex}+{last}" : $"{definition.ChannelIndex}";
                throw new InvalidOperationException(
                    $"Zone '{definition.Name}': channel {span} is out of range for device '{device.Name}' ({device.ChannelCount} channels).");
            }
        }

        // Without strict mode, zones may share channels, so overlap checks stop here.
        if (!_settings.StrictZoneChannels) return;

        // Excludes the definition's own id, so an update does not collide with its stored earlier
        // version.
        var sameDevice = (await definitionStore.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(d => d.Id != definition.Id && string.Equals(d.DeviceKey, definition.DeviceKey, StringComparison.Ordinal));

        var ownChannels = ChannelsOf(definition);

        foreach (var existing in sameDevice)
        {
            if (ownChannels.Overlaps(ChannelsOf(existing)))
                throw new InvalidOperationException(
                    $"Zone '{definition.Name}': channel(s) {string.Join(",", ownChannels.OrderBy(c => c))} on device '{definition.DeviceKey}' " +
                    $"overlap with existing zone '{existing.Name}'.");
        }

        // Only CreateManyAsync passes claimed channels; single creates and updates check against
        // the store alone.
        if (batchChannels != null &&
            batchChannels.TryGetValue(definition.DeviceKey, out var claimed) &&
            ownChannels.Overlaps(claimed))
        {
            throw new InvalidOperationException(
                $"Zone '{definition.Name}': channel(s) {string.Join(",", ownChannels.OrderBy(c => c))} on device '{definition.DeviceKey}' " +
                $"overlap with another zone in the same batch.");
        }
    }

    /// <summary>
    /// A mono zone covers one index; a stereo zone covers the index and the next. For example,
    /// stereo at 4 yields {4,5}.
    /// </summary>
    private static HashSet<int> ChannelsOf(ZoneDefinition def) =>
        def.IsStereo ? new HashSet<int> { def.ChannelIndex, def.ChannelIndex + 1 } : new HashSet<int> { def.ChannelIndex };

    /// <summary>
    /// Validates and stores the new definition, and removes the old mixer if device, channel or
    /// stereo layout changed. It then realizes or syncs and reapplies volume, EQ and compressor
    /// before publishing a settings-changed event. It throws if the id has no stored definition.
    /// </summary>
    public async Task UpdateAsync(ZoneDefinition definition, CancellationToken cancellationToken = default)
    {
        // Look up the ORIGINAL definition (currently persisted), not whatever is in the live
        // zones: a definition can match a live zone without being the persisted one.
        var existing = (await definitionStore.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(d => d.Id == definition.Id);

        if (existing == null)
            throw new InvalidOperationException($"Zone definition with ID {definition.Id} not found");

        await ValidateDefinitionAsync(definition, cancellationToken).ConfigureAwait(false);

        // A device or channel change means the zone's old mixer has to go before the zones are realized again.
        var layoutChanged = definition.Kind != ZoneKind.Stream &&
                            (!string.Equals(existing.DeviceKey, definition.DeviceKey, StringComparison.Ordinal) ||
                            existing.ChannelIndex != definition.ChannelIndex ||
                            existing.IsStereo != definition.IsStereo);

        // Stored before the mixer is removed and zones are realized, so realization works from the
        // new layout.
        await definitionStore.UpsertAsync(definition, cancellationToken).ConfigureAwait(false);

        if (layoutChanged)
        {
            await matrixRouter.RemoveZoneMixerAsync(definition.Id, cancellationToken).ConfigureAwait(false);

            // The EQ/compressor FX were on the destroyed mixer; the chain is re-applied to the
            // newly bound mixer below.
            lock (_lock)
            {
                _zoneEqHandles.Remove(definition.Id);
                _zoneCompHandles.Remove(definition.Id);
            }
        }

        if (definition.Kind == ZoneKind.Stream)
        {
            await streamZoneHost.SyncAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (audioEngine.IsInitialized)
        {
            await audioEngine.RealizeZonesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Looked up after realization, so the settings land on the newly bound mixer rather than
        // on a handle from before the update.
        var zone = await GetByIdAsync(definition.Id, cancellationToken).ConfigureAwait(false);

        if (zone != null && zone.IsAssigned)
        {
            ApplyVolumeToMixer(zone.Id, zone.Volume, zone.IsMuted, zone.IsStereo, zone.Kind);
            ApplyEqualizerToMixer(zone.Id, zone.Equalizer);
            ApplyCompressorToMixer(zone.Id, zone.Compressor);
        }

        PublishSettingsChanged(definition.Id);

        logger.LogInformation("Updated zone '{Name}' ({Id})", definition.Name, definition.Id);
    }

    /// <summary>
    /// A single delete goes through the batch path, so it gets the same realize, reapply and sync
    /// steps and a deleted event holding one id.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => DeleteManyAsync(new[] { id }, cancellationToken);

    public async Task DeleteManyAsync(IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default)
    {
        // With nothing to delete, the method still syncs the stream host but publishes no event.
        if (ids.Count == 0)
        {
            await streamZoneHost.SyncAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Stream ids are read before the loop removes their definitions from the store.
        var definitions = await definitionStore.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var streamZoneIds = definitions
            .Where(d => d.Kind == ZoneKind.Stream)
            .Select(d => d.Id)
            .ToHashSet();

        foreach (var id in ids)
        {
            // Routes are cleared for every id, but the zone mixer is removed only for ids not
            // stored as stream zones. That includes ids with no stored definition at all.
            await matrixRouter.ClearZoneRoutesAsync(id, cancellationToken).ConfigureAwait(false);

            if (!streamZoneIds.Contains(id))
                await matrixRouter.RemoveZoneMixerAsync(id, cancellationToken).ConfigureAwait(false);

            lock (_lock)
            {
                _zoneEqHandles.Remove(id);
                _zoneCompHandles.Remove(id);
            }

            await definitionStore.RemoveAsync(id, cancellationToken).ConfigureAwait(false);
        }

        // Realizing once after all removals can replace mixers of the surviving zones as well, so
        // their settings are pushed again right afterwards.
        if (audioEngine.IsInitialized)
        {
            await audioEngine.RealizeZonesAsync(cancellationToken).ConfigureAwait(false);
            await ReapplyAllZoneAudioAsync(cancellationToken).ConfigureAwait(false);
        }

        await streamZoneHost.SyncAsync(cancellationToken).ConfigureAwait(false);

        // The event lists every requested id, whether or not each one had a stored definition.
        eventPublisher.PublishAsync(new ZonesDeletedEvent { ZoneIds = ids.ToArray() });

        logger.LogInformation("Deleted {Count} zones", ids.Count);
    }

    /// <summary>
    /// Updates the live zone and its mixer under the lock and raises a volume-changed event with
    /// the old and new levels. A zone known only from storage is persisted without touching a
    /// mixer. Persistence starts after the lock is released and runs in the background.
    /// </summary>
    public Task SetVolumeAsync(Guid id, Level volume, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            // Throws only when the id is unknown both live and in storage.
            if (zone == null && !DefinitionExists(id))
                throw new InvalidOperationException($"Zone with ID {id} not found");

            if (zone != null)
            {
                var oldVolume = zone.Volume;
                zone.Volume = volume;

                var evt = new ZoneVolumeChangedEvent { ZoneId = id, OldVolume = oldVolume, NewVolume = volume };
                eventPublisher.PublishAsync(evt);

                ApplyVolumeToMixer(id, volume, zone.IsMuted, zone.IsStereo, zone.Kind);

                logger.LogInformation("Set volume for zone '{Name}' ({Id}) to {Volume}", zone.Name, id, volume.Value);
            }
            else
            {
                logger.LogInformation("Set volume for offline zone {Id} to {Volume} (persisted only)", id, volume.Value);
            }
        }

        // Unlike the other setters, volume announces itself through ZoneVolumeChangedEvent, not a
        // settings-changed event.
        PersistDefinition(id, d => d.Volume = volume);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Mute leaves the stored volume alone and passes the flag to ApplyVolumeToMixer, which sends
    /// zero gain while muted. Unmuting therefore restores the previous level.
    /// </summary>
    public Task SetMuteAsync(Guid id, bool isMuted, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            if (zone == null && !DefinitionExists(id))
                throw new InvalidOperationException($"Zone with ID {id} not found");

            if (zone != null)
            {
                zone.IsMuted = isMuted;

                ApplyVolumeToMixer(id, zone.Volume, isMuted, zone.IsStereo, zone.Kind);

                logger.LogInformation("{Action} zone '{Name}' ({Id})", isMuted ? "Muted" : "Unmuted", zone.Name, id);
            }
            else
            {
                logger.LogInformation("{Action} offline zone {Id} (persisted only)", isMuted ? "Muted" : "Unmuted", id);
            }
        }

        PersistDefinition(id, d => d.IsMuted = isMuted);
        PublishSettingsChanged(id);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Pushes the live zone's current volume, mute, EQ and compressor to its mixer. A missing or
    /// unassigned zone is ignored without error.
    /// </summary>
    public Task ReapplyZoneAudioAsync(Guid id, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            // Offline zones aren't bound to a mixer yet; they get their settings when assigned.
            if (zone != null && zone.IsAssigned)
                ReapplyZoneAudio(zone);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks only zones reported under devices, so offline and stream zones are not touched here;
    /// the count logged is the number of assigned device zones.
    /// </summary>
    public Task ReapplyAllZoneAudioAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // RealizeZonesAsync can destroy and recreate zone mixers (e.g. when a zone moves to a
            // different device or channel), discarding the gain/mute we last applied. Re-push the
            // persisted volume, mute, equalizer, and compressor for every assigned device zone.
            var devices = audioEngine.GetDevicesAsync(cancellationToken).Result;
            var reapplied = 0;

            foreach (var zone in devices.SelectMany(d => d.Zones).Where(z => z.IsAssigned))
            {
                ReapplyZoneAudio(zone);
                reapplied++;
            }

            logger.LogInformation("Re-applied persisted audio settings to {Count} device zone(s)", reapplied);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared by both reapply paths. It uses the same volume, EQ, compressor order as create and
    /// update.
    /// </summary>
    private void ReapplyZoneAudio(Zone zone)
    {
        ApplyVolumeToMixer(zone.Id, zone.Volume, zone.IsMuted, zone.IsStereo, zone.Kind);
        ApplyEqualizerToMixer(zone.Id, zone.Equalizer);
        ApplyCompressorToMixer(zone.Id, zone.Compressor);

        logger.LogDebug("Re-applied persisted audio settings to zone '{Name}' ({Id}): volume={Volume}, muted={Muted}",
            zone.Name, zone.Id, zone.Volume.Value, zone.IsMuted);
    }

    /// <summary>
    /// Follows the same live-or-stored pattern as SetVolumeAsync. EQ reaches a mixer only for a
    /// live zone, while the stored definition is updated either way.
    /// </summary>
    public Task SetEqualizerAsync(Guid id, EqualizerSettings eq, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            if (zone == null && !DefinitionExists(id))
                throw new InvalidOperationException($"Zone with ID {id} not found");

            if (zone != null)
            {
                zone.Equalizer = eq;
                ApplyEqualizerToMixer(id, eq);

                logger.LogInformation("Set 10-band EQ for zone '{Name}' ({Id})", zone.Name, id);
            }
            else
            {
                logger.LogInformation("Set 10-band EQ for offline zone {Id} (persisted only)", id);
            }
        }

        PersistDefinition(id, d => d.Equalizer = eq);
        PublishSettingsChanged(id);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Published without awaiting, like the other events in this class.
    /// </summary>
    private void PublishSettingsChanged(Guid zoneId)
    {
        eventPublisher.PublishAsync(new ZoneSettingsChangedEvent
        {
            ZoneId = zoneId
        });
    }

    /// <summary>
    /// Merge-update a zone's persisted definition: load, apply <paramref name="mutate"/>, upsert, then
    /// optionally run <paramref name="afterPersist"/> (e.g. stream host sync).
    /// Persistence is fire-and-forget — the in-memory zone already holds the new value, and a
    /// definition that's moments behind disk is harmless compared to blocking on a flaky store.
    /// </summary>
    private void PersistDefinition(Guid zoneId, Action<ZoneDefinition> mutate, Func<CancellationToken, Task>? afterPersist = null)
    {
        // Runs on the thread pool and returns immediately. Any exception, including a store
        // failure, is logged and not rethrown to the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                var definitions = await definitionStore.GetAllAsync().ConfigureAwait(false);
                var definition = definitions.FirstOrDefault(d => d.Id == zoneId);

                // A zone deleted before the task runs has no definition, so nothing is written and
                // afterPersist does not run.
                if (definition == null)
                    return;

                mutate(definition);
                await definitionStore.UpsertAsync(definition).ConfigureAwait(false);
                // afterPersist runs only after a successful upsert, so a renamed stream zone is
                // synced to the host only once the new name is stored.
                if (afterPersist != null)
                    await afterPersist(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to persist zone definition {ZoneId}", zoneId);
            }
        });
    }

    /// <summary>
    /// Apply (or reuse) a 10-band peaking EQ FX chain on the zone's mixer and push the
    /// current per-band gains in dB. Reuses cached FX handles while the zone keeps its mixer
    /// handle, so slider changes use <c>BASS_FXSetParameters</c> instead of recreating FX.
    /// </summary>
    private void ApplyEqualizerToMixer(Guid zoneId, EqualizerSettings eq)
    {
        // Handle lookups need the concrete MatrixRouter; with any other router implementation, EQ
        // is skipped without logging.
        if (matrixRouter is not MatrixRouter routerImpl)
            return;

        // Zero means the zone has no mixer right now; nothing is applied and the cache is left
        // unchanged.
        var mixerHandle = routerImpl.GetZoneMixerHandle(zoneId);
        if (mixerHandle == 0)
            return;

        lock (_lock)
        {
            if (eq.Enabled)
            {
                int[] handles;
                // Reuse needs the same mixer handle and a full set of ten; a mixer replaced since
                // the last call gets new FX. Bands whose creation returned zero stay zero in the
                // cached array and are skipped on later calls while the mixer is unchanged.
                if (_zoneEqHandles.TryGetValue(zoneId, out var cached) &&
                    cached.MixerHandle == mixerHandle &&
                    cached.EqHandles.Length == 10)
                {
                    handles = cached.EqHandles;
                }
                else
                {
                    handles = new int[10];
                    for (var i = 0; i < 10; i++)
                    {
                        // Each band is its own PeakEQ FX. Priorities 100 to 109 sit above the
                        // compressor's 10, and BASS runs higher-priority FX first, so EQ comes
                        // before compression on the mixer.
                        handles[i] = ManagedBass.Bass.ChannelSetFX(
                            mixerHandle, ManagedBass.EffectType.PeakEQ, 100 + i);

                        if (handles[i] == 0)
                            logger.LogWarning("Failed to set PeakEQ FX handle {Index} for zone {ZoneId}: {Error}", i, zoneId, ManagedBass.Bass.LastError);
                    }

                    _zoneEqHandles[zoneId] = (mixerHandle, handles);
                }

                // Each handle gets its band index, a center frequency from BandFrequencies and a
                // gain from Bands, with the same 2.0 bandwidth for every band. Both arrays are
                // indexed 0 to 9 here, so each must hold at least ten entries.
                for (var i = 0; i < 10; i++)
                {
                    if (handles[i] == 0)
                        continue;

                    var eqParams = new ManagedBass.Fx.PeakEQParameters
                    {
                        lBand = i,
                        fBandwidth = 2.0f,
                        fCenter = EqualizerSettings.BandFrequencies[i],
                        fGain = eq.Bands[i]
                    };

                    ManagedBass.Bass.FXSetParameters(handles[i], eqParams);
                }
            }
            else if (_zoneEqHandles.Remove(zoneId, out var removed) && removed.MixerHandle == mixerHandle)
            {
                foreach (var handle in removed.EqHandles)
                {
                    if (handle != 0)
                        ManagedBass.Bass.ChannelRemoveFX(mixerHandle, handle);
                }
            }
        }
    }

    /// <summary>
    /// Follows the same live-or-stored pattern as SetEqualizerAsync, and persists the settings
    /// whether or not a live zone exists.
    /// </summary>
    public Task SetCompressorAsync(Guid id, CompressorSettings compressor, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            if (zone == null && !DefinitionExists(id))
                throw new InvalidOperationException($"Zone with ID {id} not found");

            if (zone != null)
            {
                zone.Compressor = compressor;
                ApplyCompressorToMixer(id, compressor);
                logger.LogInformation("Set compressor for zone '{Name}' ({Id}), enabled: {Enabled}", zone.Name, id, compressor.Enabled);
            }
            else
            {
                logger.LogInformation("Set compressor for offline zone {Id} (persisted only), enabled: {Enabled}", id, compressor.Enabled);
            }
        }

        PersistDefinition(id, d => d.Compressor = compressor);
        PublishSettingsChanged(id);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Mirrors the EQ path with one Compressor FX at priority 10. Unlike the EQ path, a missing
    /// mixer is logged as a warning.
    /// </summary>
    private void ApplyCompressorToMixer(Guid zoneId, CompressorSettings comp)
    {
        if (matrixRouter is not MatrixRouter routerImpl)
            return;

        var mixerHandle = routerImpl.GetZoneMixerHandle(zoneId);

        if (mixerHandle == 0)
        {
            logger.LogWarning("No mixer handle found for zone {ZoneId} while applying compressor", zoneId);
            return;
        }

        lock (_lock)
        {
            if (comp.Enabled)
            {
                int compHandle;
                // A cached handle is reused only on the same mixer and only if nonzero. A failed
                // creation returns before caching, so the next call tries again.
                if (_zoneCompHandles.TryGetValue(zoneId, out var cached) &&
                    cached.MixerHandle == mixerHandle &&
                    cached.CompHandle != 0)
                {
                    compHandle = cached.CompHandle;
                }
                else
                {
                    compHandle = ManagedBass.Bass.ChannelSetFX(
                        mixerHandle, ManagedBass.EffectType.Compressor, 10);

                    if (compHandle == 0)
                    {
                        var error = ManagedBass.Bass.LastError;
                        logger.LogError("Failed to set BFX Compressor for zone {ZoneId}. Mixer: {Mixer}, Error: {Error}", zoneId, mixerHandle, error);
                        return;
                    }

                    _zoneCompHandles[zoneId] = (mixerHandle, compHandle);
                    logger.LogInformation("Successfully created Compressor handle {Handle} for zone {ZoneId}", compHandle, zoneId);
                }

                // Threshold and makeup gain are passed in dB, ratio as n:1, and attack and release
                // in milliseconds; the parameters apply to all of the mixer's channels.
                var compParams = new ManagedBass.Fx.CompressorParameters
                {
                    fThreshold = comp.Threshold,
                    fRatio = comp.Ratio,
                    fAttack = comp.AttackMs,
                    fRelease = comp.ReleaseMs,
                    fGain = comp.MakeupGain,
                    lChannel = ManagedBass.FXChannelFlags.All
                };

                if (!ManagedBass.Bass.FXSetParameters(compHandle, compParams))
                {
                    logger.LogError("Failed to set compressor parameters for zone {ZoneId}: {Error}", zoneId, ManagedBass.Bass.LastError);
                    return;
                }

                logger.LogInformation("Applied compressor parameters to zone {ZoneId}: Thresh={Thresh}dB, Ratio={Ratio}:1, Gain={Gain}dB",
                    zoneId, compParams.fThreshold, compParams.fRatio, compParams.fGain);
            }
            else if (_zoneCompHandles.Remove(zoneId, out var removed) && removed.MixerHandle == mixerHandle && removed.CompHandle != 0)
            {
                ManagedBass.Bass.ChannelRemoveFX(mixerHandle, removed.CompHandle);
                logger.LogInformation("Removed compressor FX {Handle} from zone {ZoneId}", removed.CompHandle, zoneId);
            }
        }
    }

    /// <summary>
    /// Needs a live zone: unlike volume or EQ, renaming a zone known only from storage throws. For
    /// a stream zone, the host is synced after the new name is stored.
    /// </summary>
    public Task SetNameAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        bool isStream;

        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            if (zone == null)
                throw new InvalidOperationException($"Zone with ID {id} not found");

            // Captured inside the lock, so the background persist can decide on the sync without
            // reading the zone again.
            isStream = zone.Kind == ZoneKind.Stream;
            zone.Name = name;

            logger.LogInformation("Set zone ({Id}) name to '{Name}'", id, name);
        }

        PersistDefinition(id, d => d.Name = name,
            isStream ? ct => streamZoneHost.SyncAsync(ct) : null);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Also needs a live zone. The flag has no effect on any mixer and publishes no event.
    /// </summary>
    public Task SetFavoriteAsync(Guid id, bool isFavorite, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            if (zone == null)
                throw new InvalidOperationException($"Zone with ID {id} not found");

            zone.IsFavorite = isFavorite;

            logger.LogInformation("Set zone '{Name}' ({Id}) favorite to {IsFavorite}", zone.Name, id, isFavorite);
        }

        PersistDefinition(id, d => d.IsFavorite = isFavorite);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the current level from the zone's mixer and stores it on the Zone. It falls back to
    /// the last stored values when the router is not the concrete MatrixRouter, the zone has no
    /// mixer, or BASS returns -1.
    /// </summary>
    public Task<(float Rms, float Peak)> GetLevelsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var zone = FindZone(id, cancellationToken);

            if (zone == null)
                throw new InvalidOperationException($"Zone with ID {id} not found");

            // Read live level from BASS if zone mixer handle exists
            if (matrixRouter is MatrixRouter routerImpl)
            {
                var mixerHandle = routerImpl.GetZoneMixerHandle(id);
                if (mixerHandle != 0)
                {
                    // Get level (left in the low word, right in the high word)
                    int levelLr = ManagedBass.Bass.ChannelGetLevel(mixerHandle);
                    if (levelLr != -1)
                    {
                        // Each 16-bit word is divided by 32768. Example: 0x40002000 gives left
                        // 0x2000/32768 = 0.25 and right 0x4000/32768 = 0.5, so a stereo zone
                        // reports rms 0.375 and peak 0.5, while a mono zone reports 0.25 for both.
                        float leftRms = (levelLr & 0xFFFF) / 32768.0f;
                        float rightRms = ((levelLr >> 16) & 0xFFFF) / 32768.0f;

                        float rms = zone.IsStereo ? (leftRms + rightRms) / 2.0f : leftRms;
                        float peak = zone.IsStereo ? Math.Max(leftRms, rightRms) : leftRms;

                        zone.RmsLevel = rms;
                        zone.PeakLevel = peak;

                        return Task.FromResult((rms, peak));
                    }
                }
            }

            // Fall back to the last stored RMS/Peak
            return Task.FromResult((zone.RmsLevel, zone.PeakLevel));
        }
    }

    /// <summary>
    /// Converts volume to linear gain, or zero when muted, and writes it to one target. Stream
    /// zones use the VOLDSP attribute, ASIO zones their hardware output channels, and other zones a
    /// bridge channel if the router has one, else the mixer's Volume attribute. In the ASIO and
    /// bridge cases the mixer is set to 1.0, so gain is not applied twice. EQ and compressor are
    /// then reapplied in the background.
    /// </summary>
    private void ApplyVolumeToMixer(Guid zoneId, Level volume, bool isMuted, bool isStereo, ZoneKind kind = ZoneKind.Device)
    {
        if (matrixRouter is not MatrixRouter routerImpl)
        {
            logger.LogWarning("MatrixRouter is not available, cannot apply volume");
            return;
        }

        var mixerHandle = routerImpl.GetZoneMixerHandle(zoneId);

        // A zone without a mixer is skipped; its volume is pushed again when the update, delete or
        // rebuild paths reapply settings after a mixer exists.
        if (mixerHandle == 0)
        {
            logger.LogWarning("Zone mixer not found for zone {ZoneId}, volume will be applied when mixer is created", zoneId);
            return;
        }

        // VolumeScale selects the curve VolumeHelper uses. The result is the single gain value
        // written by whichever branch below applies.
        float linearVolume = isMuted ? 0.0f : VolumeHelper.ToLinear(volume.Value, _settings.VolumeScale);

        // Stream zones take their gain through the VOLDSP attribute.
        if (kind == ZoneKind.Stream)
        {
            if (!Audio.Interop.BassAot.ChannelSetAttribute(mixerHandle, BassAttribVolDsp, linearVolume))
                logger.LogWarning("Failed to set VOLDSP on stream zone mixer {ZoneId}: {Error}", zoneId, ManagedBass.Bass.LastError);
            else
                logger.LogDebug("Applied broadcast volume {Volume} (linear: {Linear}) via VOLDSP to stream zone {ZoneId}",
                    volume.Value, linearVolume, zoneId);

            // Stream zones return here, so the ASIO and bridge lookups below run only for device
            // zones.
            InitializeBackgroundDsp(zoneId);
            return;
        }

        // Check if this is an ASIO zone
        var asioZones = routerImpl.GetAsioZoneInfo();
        bool isAsioZone = asioZones.ContainsKey(zoneId);

        if (isAsioZone)
        {
            // ASIO zones: the zone mixer stays at unity; gain is applied via
            // BassAsio.ChannelSetVolume on the hardware output channels.
            if (!ManagedBass.Bass.ChannelSetAttribute(mixerHandle, ManagedBass.ChannelAttribute.Volume, 1.0f))
                logger.LogWarning("Failed to set zone mixer to 1.0 for ASIO zone {ZoneId}: {Error}", zoneId, ManagedBass.Bass.LastError);

            var asioInfo = asioZones[zoneId];
            var deviceIndex = asioInfo.DeviceIndex;
            var channelOffset = asioInfo.ChannelOffset;
            // A mono zone sets one ASIO output channel; a stereo zone sets two consecutive
            // channels starting at ChannelOffset.
            var channelCount = isStereo ? 2 : 1;

            // BassAsio calls act on the current device, so the zone's device is selected before
            // any channel volume is set.
            ManagedBass.Asio.BassAsio.CurrentDevice = deviceIndex;

            for (int i = 0; i < channelCount; i++)
            {
                var asioChannel = channelOffset + i;
                if (ManagedBass.Asio.BassAsio.ChannelSetVolume(false, asioChannel, linearVolume))
                {
                    logger.LogDebug("Applied volume {Volume} (linear: {Linear}) to ASIO channel {Channel} on device {Device} for zone {ZoneId}",
                        volume.Value, linearVolume, asioChannel, deviceIndex, zoneId);
                }
                else
                {
                    logger.LogWarning("Failed to set ASIO channel volume for zone {ZoneId} (device {Device}, channel {Channel}): {Error}",
                        zoneId, deviceIndex, asioChannel, ManagedBass.Asio.BassAsio.LastError);
                }
            }
        }
        else
        {
            // A nonzero bridge handle carries the zone's gain, and the mixer feeding it is left at
            // unity.
            var bridgeHandle = routerImpl.GetZoneBridgeHandle(zoneId);
            if (bridgeHandle != 0)
            {
                ManagedBass.Bass.ChannelSetAttribute(mixerHandle, ManagedBass.ChannelAttribute.Volume, 1.0f);

                if (!ManagedBass.Bass.ChannelSetAttribute(bridgeHandle, ManagedBass.ChannelAttribute.Volume, linearVolume))
                {
                    logger.LogWarning("Failed to set volume on DS speaker bridge for zone {ZoneId}: {Error}", zoneId, ManagedBass.Bass.LastError);
                }
            }
            else
            {
                // Non-ASIO zones: use ChannelSetAttribute
                if (ManagedBass.Bass.ChannelSetAttribute(mixerHandle, ManagedBass.ChannelAttribute.Volume, linearVolume))
                {
                    logger.LogDebug("Applied volume {Volume} (linear: {Linear}) to zone mixer {ZoneId}",
                        volume.Value, linearVolume, zoneId);
                }
                else
                {
                    logger.LogWarning("Failed to set volume on zone mixer {ZoneId}: {Error}", zoneId, ManagedBass.Bass.LastError);
                }
            }
        }

        // Every path that reached a mixer ends here, so each volume or mute change also re-pushes
        // EQ and compressor. The early returns for a missing router or mixer skip it.
        InitializeBackgroundDsp(zoneId);
    }

    /// <summary>
    /// Fetches the zone again on a thread-pool thread and applies its EQ and compressor, logging
    /// any exception instead of throwing it. Because ApplyVolumeToMixer always calls this, create,
    /// update and reapply push EQ and compressor twice. The cached handles reduce the second pass
    /// to parameter updates on the same FX.
    /// </summary>
    private void InitializeBackgroundDsp(Guid zoneId)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var zone = await GetByIdAsync(zoneId);
                if (zone != null)
                {
                    ApplyEqualizerToMixer(zoneId, zone.Equalizer);
                    ApplyCompressorToMixer(zoneId, zone.Compressor);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to initialize background DSP for zone {ZoneId}", zoneId);
            }
        });
    }
}
