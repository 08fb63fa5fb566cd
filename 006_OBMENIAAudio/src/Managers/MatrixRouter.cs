using ManagedBass;
using ManagedBass.Asio;
using ManagedBass.Fx;
using ManagedBass.Mix;
using ManagedBass.Wasapi;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Engine;
using OBMENIA.Audio.Interop;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using System.Collections.Concurrent;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Matrix router using BASS_Mix for source-destination routing.
/// Manages player-to-zone routing with player sources (player -> zone splitter -> zone mixer -> device).
/// </summary>
public sealed class MatrixRouter(ILogger<MatrixRouter> logger, IAudioEngine audioEngine,
    IEventPublisher eventPublisher, AppSettings appSettings) : IMatrixRouter
{
    private ILogger<MatrixRouter> _logger = logger;
    private IAudioEngine _audioEngine = audioEngine;
    private IEventPublisher _eventPublisher = eventPublisher;
    private AppSettings _appSettings = appSettings;
    private readonly System.Threading.Lock _lock = new();
    private readonly Dictionary<Guid, HashSet<Guid>> _playerToZones = new(); // PlayerId -> Set of ZoneIds
    private readonly Dictionary<Guid, int> _zoneMixers = new(); // ZoneId -> Mixer Stream Handle
    private readonly Dictionary<Guid, int> _deviceMixers = new(); // DeviceId -> Mixer Stream Handle
    private readonly Dictionary<(Guid PlayerId, Guid ZoneId), int> _splitterStreams = new(); // (PlayerId, ZoneId) -> Splitter Stream Handle
    private readonly Dictionary<Guid, (Device Device, Zone Zone)> _zoneInfo = new(); // ZoneId -> (Device, Zone) for ASIO routing
    private readonly Dictionary<int, ManagedBass.Wasapi.WasapiProcedure> _wasapiProcs = new(); // Device NativeId -> User Callback
    private readonly Dictionary<Guid, int> _dsZoneBridges = new(); // ZoneId -> DirectSound speaker bridge stream
    private readonly Dictionary<Guid, StreamProcedure> _dsZoneBridgeProcs = new(); // keep delegates alive for GC
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, long> _wasapiLastCallbackTicks = new(); // Device NativeID, TickCount64 of last pull

    // Per-device output mode actually negotiated, plus the last open-failure code per device.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, DeviceOutputState> _deviceOutputStates = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, int> _deviceOpenErrors = new();

    /// <summary>The output mode a device actually ended up on. Requested
    /// = what the settings asked for; Effective = the mode that was initialized;
    /// ExclusiveFallback = true when Exclusive was requested but Shared had to be used.</summary>
    public readonly record struct DeviceOutputState(string Requested, string Effective, bool ExclusiveFallback);

    /// <summary>One output-capable device, with whatever live engine state could be read
    /// in a single probe pass (WASAPI+ASIO). Every BASS-state field is nullable because
    /// a probe that fails partway must never throw away the rest of the row; the caller
    /// renders whatever came back.</summary>
    public sealed record OutputDeviceProbe(
        Guid DeviceId, string DeviceName,
        DeviceType DeviceType, int NativeDeviceId,
        int ChannelCount, int EngineSampleRate,
        bool? WasapiIsStarted, bool? WasapiIsEnabled, bool? WasapiIsInitialized,
        bool? WasapiIsDefault, bool? WasapiIsLoopback,
        int? WasapiMixFreq, int? WasapiMixChans, float? WasapiBufferLength,
        long? WasapiCallbackAgeMs,
        bool? AsioInfoOk, int? AsioInputChannelCount, int? AsioOutputChannelCount,
        int? AsioBufferGranularity, int? AsioMinBufferLength, int? AsioMaxBufferLength,
        int? AsioPreferredBufferLength,
        double? AsioRate, double? AsioCpuPercent,
        int[]? AsioActiveOutputChannels, int? BassLastErrorCode,
        string? ProbeError);

    /// <summary>Snapshot for status/diagnostics. Exposed separately from the Device
    /// entity because this is runtime-only state the entity doesn't carry.</summary>
    public IReadOnlyDictionary<Guid, DeviceOutputState> GetDeviceOutputStates()
        => new Dictionary<Guid, DeviceOutputState>(_deviceOutputStates);

    /// <summary>True when a WASAPI output stream was started for this device.</summary>
    public bool IsDeviceOutputRunning(Guid deviceId) => _deviceOutputStates.ContainsKey(deviceId);

    /// <summary>Last open-failure per device (ManagedBass.Errors code). Cleared on a
    /// successful open. Not persisted across restarts.</summary>
    public IReadOnlyDictionary<Guid, int> GetDeviceOpenErrors() => new Dictionary<Guid, int>(_deviceOpenErrors);

    private void RecordOpenFailure(Device device, Errors error)
    {
        _deviceOpenErrors[device.Id] = (int)error;
        _eventPublisher.PublishAsync(new AudioDeviceAlertEvent
        {
            DeviceName = device.Name,
            DeviceType = device.DeviceType,
            Kind = error == Errors.Busy ? AudioDeviceAlertKind.DeviceBusy : AudioDeviceAlertKind.DeviceOpenFailed
        });
    }
    private static readonly Device StreamVirtualDevice = new() { Id = Guid.Empty, Name = "Streaming", DeviceType = DeviceType.Wasapi }; // Pseudo-device for stream zones

    // Strict-audibility ducking support: the coordinator plus a callback invoked
    // whenever routing changes.
    private DuckingCoordinator? _duckingCoordinator;
    private Action? _onRoutingChangedForDucking;

    /// <summary>
    /// Attach the strict-audibility ducking coordinator.
    /// </summary>
    public void SetDuckingCoordinator(DuckingCoordinator coordinator, Action? onRoutingChangedForDucking = null)
    {
        _duckingCoordinator = coordinator;
        _onRoutingChangedForDucking = onRoutingChangedForDucking;
        coordinator.Attach(GetSplitterHandle, GetPlayerZones, getSourceHandles: null);
    }

    /// <summary>
    /// Whether a device gets WASAPI *exclusive* output. A per-device override wins when
    /// per-device output modes are enabled; otherwise the global WasapiOutputMode applies.
    /// </summary>
    private bool ResolveWantExclusive(Device device)
    {
        if (_appSettings.EnablePerDeviceOutputMode
            && _appSettings.DeviceOutputModeOverrides.TryGetValue(device.Name, out string? perDeviceMode)
            && !string.IsNullOrWhiteSpace(perDeviceMode))
        {
            return perDeviceMode.Equals("WasapiExclusive", StringComparison.OrdinalIgnoreCase);
        }

        return _appSettings.WasapiOutputMode.Equals("Exclusive", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Get ASIO zone assignments for a device (channel index + mixer handle for each zone).
    /// Used by ASIO engine full rebuild to create per-zone AsioOutputSource streams.
    /// </summary>
    public IReadOnlyList<AsioZoneOutput> GetAsioZoneOutputs(Guid deviceId)
    {
        lock (_lock)
        {
            return _zoneInfo
                .Where(kvp => kvp.Value.Device.Id == deviceId && kvp.Value.Device.DeviceType == DeviceType.Asio && _zoneMixers.ContainsKey(kvp.Key))
                .Select(kvp => new AsioZoneOutput(kvp.Value.Zone.ChannelIndex, _zoneMixers[kvp.Key], kvp.Value.Zone.IsStereo))
                .OrderBy(o => o.ChannelIndex)
                .ToList();
        }
    }

    // Callback to get player stream handle from player manager (injected via SetPlayerStreamGetter)
    private Func<Guid, int>? _getPlayerStream;

    // Callback to resolve a player's display name for log lines (injected alongside
    // the stream getter). Optional: log lines fall back to the raw id alone.
    private Func<Guid, string?>? _getPlayerName;

    /// <summary>
    /// Set callback to get player stream handle (called by AudioSyncManager to avoid circular dependency).
    /// </summary>
    public void SetPlayerStreamGetter(Func<Guid, int> getStreamHandle) => _getPlayerStream = getStreamHandle;

    /// <summary>
    /// Set callback to resolve a player's display name for log lines.
    /// Optional: engine-layer log lines omit the Name when no getter is wired.
    /// </summary>
    public void SetPlayerNameGetter(Func<Guid, string?> getPlayerName) => _getPlayerName = getPlayerName;

    private string PlayerLabel(Guid id) => _getPlayerName?.Invoke(id) is { } name ? $"'{name}' ({id})" : $"({id})";

    /// <summary>
    /// Route a player to specified zones (adds to existing routes).
    /// </summary>
    public Task RouteAsync(Guid playerId, IEnumerable<Guid> zoneIds, bool startPaused = false, CancellationToken cancellationToken = default)
    {
        var playerStreamHandle = _getPlayerStream?.Invoke(playerId) ?? 0;

        lock (_lock)
        {
            if (!_playerToZones.ContainsKey(playerId)) _playerToZones[playerId] = [];

            _logger.LogInformation("RouteAsync: Player {Player} stream handle = {Handle}", PlayerLabel(playerId), playerStreamHandle);

            // With no stream yet, the zones are still recorded so a later route call can build the
            // splitters once a stream exists.
            if (playerStreamHandle == 0)
            {
                _logger.LogWarning("Player {Player} has no stream loaded, routing will be deferred until stream is loaded", PlayerLabel(playerId));
                foreach (var zoneId in zoneIds) _playerToZones[playerId].Add(zoneId);
            }
            else
            {
                var playbackState = Bass.ChannelIsActive(playerStreamHandle);
                _logger.LogInformation("RouteAsync: Player {Player} stream {Handle} state = {State}", PlayerLabel(playerId), playerStreamHandle, playbackState);

                foreach (var zoneId in zoneIds)
                {
                    _playerToZones[playerId].Add(zoneId);

                    bool hasSplitter = _splitterStreams.TryGetValue((playerId, zoneId), out var splitter);
                    if (hasSplitter)
                    {
                        // A splitter whose source differs from the player's current stream was
                        // built on an earlier stream and must be replaced, or the zone would keep
                        // hearing the old source.
                        var origSource = BassMix.SplitStreamGetSource(splitter);
                        if (origSource != playerStreamHandle)
                        {
                            _logger.LogInformation("Detected stale splitter {Splitter} for player {Player} (Source: {OldSource} != {NewSource}). Recreating...",
                                splitter, PlayerLabel(playerId), origSource, playerStreamHandle);

                            if (_zoneMixers.TryGetValue(zoneId, out var zoneMixerHandle))
                            {
                                // Removal from the mixer happens only when the zone still has a
                                // mixer; the splitter is freed in both cases.
                                BassMix.MixerRemoveChannel(splitter);
                            }
                            Bass.StreamFree(splitter);
                            _splitterStreams.Remove((playerId, zoneId));
                            hasSplitter = false;
                        }
                    }

                    if (!hasSplitter)
                    {
                        // Zone info: the ASIO flag is logged, the stereo flag picks the channel map
                        var isAsio = _zoneInfo.TryGetValue(zoneId, out var zoneInfo) && zoneInfo.Device.DeviceType == DeviceType.Asio;

                        _logger.LogInformation("RouteAsync: Creating splitter for zone {ZoneId} (ASIO: {IsAsio})", zoneId, isAsio);

                        if (_zoneMixers.TryGetValue(zoneId, out var mixerHandle))
                        {
                            _logger.LogInformation("RouteAsync: Zone {ZoneId} mixer handle = {MixerHandle}", zoneId, mixerHandle);

                            // The splitter is a decoding stream because it is pulled by the zone
                            // mixer and never played on its own.
                            var splitterStream = BassMix.CreateSplitStream(
                                playerStreamHandle,
                                BassFlags.Decode,
                                SplitterChannelMap(playerStreamHandle, zoneInfo.Zone?.IsStereo ?? false)
                            );

                            if (splitterStream != 0)
                            {
                                _logger.LogInformation("RouteAsync: Created splitter {Splitter} from source {Source} for zone {ZoneId}",
                                    splitterStream, playerStreamHandle, zoneId);
                                _splitterStreams[(playerId, zoneId)] = splitterStream;

                                // Downmix to the zone mixer's channel count; no ramp-in, since
                                // the splitter joins an already-playing mixer.
                                BassFlags addFlags = BassFlags.MixerChanDownMix | BassFlags.MixerChanNoRampin;

                                // If startPaused=true, add channel paused to preserve sync
                                if (startPaused)
                                {
                                    // Adding the channel already paused keeps it from producing
                                    // any samples before the player resumes, which keeps all of
                                    // the player's zones in step.
                                    addFlags |= BassFlags.MixerChanPause;
                                }

                                if (BassMix.MixerAddChannel(mixerHandle, splitterStream, addFlags))
                                {
                                    // Also explicitly set pause flag to ensure it sticks
                                    if (startPaused)
                                    {
                                        // The pause flag is also set after a successful add so the
                                        // splitter is certainly paused in the mixer.
                                        BassMix.ChannelFlags(splitterStream, BassFlags.MixerChanPause, BassFlags.MixerChanPause);
                                    }

                                    _logger.LogInformation("RouteAsync: SUCCESS - Added splitter {Splitter} to zone {ZoneId} mixer {Mixer} (startPaused: {StartPaused})",
                                        splitterStream, zoneId, mixerHandle, startPaused);
                                }
                                else
                                {
                                    var error = Bass.LastError;
                                    _logger.LogError("RouteAsync: FAILED to add splitter {Splitter} to zone {ZoneId} mixer {Mixer}: {Error}",
                                        splitterStream, zoneId, mixerHandle, error);

                                    // A splitter that could not join its mixer is freed and
                                    // untracked so a later route call can try again.
                                    Bass.StreamFree(splitterStream);
                                    _splitterStreams.Remove((playerId, zoneId));
                                }
                            }
                            else
                            {
                                var error = Bass.LastError;
                                _logger.LogError("RouteAsync: FAILED to create splitter from source {Source} for zone {ZoneId}: {Error}",
                                    playerStreamHandle, zoneId, error);
                            }
                        }
                        else
                        {
                            _logger.LogWarning("RouteAsync: Zone mixer not found for zone {ZoneId}", zoneId);
                        }

                        // This is logged even when no splitter was built; the zone stays in
                        // _playerToZones either way.
                        _logger.LogInformation("Routed player {Player} to zone {ZoneId}", PlayerLabel(playerId), zoneId);
                    }
                    else
                    {
                        _logger.LogDebug("Player {PlayerId} already has active splitter for zone {ZoneId}", playerId, zoneId);
                    }
                }
            }

            // The event carries the live zone set for the player, not a copy, so a reader sees
            // later changes to it.
            var routingEvent = new RoutingChangedEvent { PlayerId = playerId, ZoneIds = _playerToZones[playerId] };
            _ = _eventPublisher.PublishAsync(routingEvent);
        }

        // Ducking callbacks run outside the lock so they can call back into this router without
        // blocking on _lock.
        _onRoutingChangedForDucking?.Invoke();
        _duckingCoordinator?.OnRoutingChanged(playerId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unroute a player from specified zones (removes from existing routes).
    /// </summary>
    public Task UnrouteAsync(Guid playerId, IEnumerable<Guid> zoneIds, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_playerToZones.TryGetValue(playerId, out var zones))
            {
                _logger.LogDebug("Player {PlayerId} has no routes to unroute", playerId);
                return Task.CompletedTask;
            }

            foreach (var zoneId in zoneIds)
            {
                if (zones.Remove(zoneId))
                {
                    if (_splitterStreams.TryGetValue((playerId, zoneId), out var splitterStream))
                    {
                        var removedFromMixer = true;
                        
                        if (BassMix.MixerRemoveChannel(splitterStream))
                        {
                            _logger.LogInformation("Removed player {Player} splitter stream from zone {ZoneId} mixer", PlayerLabel(playerId), zoneId);
                        }
                        else
                        {
                            _logger.LogWarning("Failed to remove player {PlayerId} splitter from zone {ZoneId} mixer: {Error}",
                                playerId, zoneId, Bass.LastError);
                            removedFromMixer = false;
                        }

                        if (Bass.StreamFree(splitterStream))
                        {
                            _logger.LogDebug("Freed splitter stream {Handle} for player {PlayerId} zone {ZoneId}",
                                splitterStream, playerId, zoneId);
                        }
                        else
                        {
                            var error = Bass.LastError;
                            if (error == Errors.Handle)
                            {
                                _logger.LogDebug("Splitter stream {Handle} was already invalid/freed", splitterStream);
                            }
                            else
                            {
                                _logger.LogWarning("Failed to free splitter stream {Handle}: {Error}",
                                    splitterStream, error);
                                removedFromMixer = false;
                            }
                        }

                        // Remove from tracking if cleanup succeeded, even if there were minor issues
                        // (e.g., already freed) to allow recreation on next route
                        if (removedFromMixer)
                        {
                            _splitterStreams.Remove((playerId, zoneId));
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Removing splitter {Handle} from tracking despite cleanup failure to enable recovery",
                                splitterStream);
                            _splitterStreams.Remove((playerId, zoneId));
                        }
                    }
                    else
                    {
                        _logger.LogDebug("No splitter stream found for player {PlayerId} zone {ZoneId} (may not have been created yet)",
                            playerId, zoneId);
                    }

                    _logger.LogInformation("Unrouted player {Player} from zone {ZoneId}", PlayerLabel(playerId), zoneId);
                }
                else
                {
                    _logger.LogDebug("Player {PlayerId} was not routed to zone {ZoneId}", playerId, zoneId);
                }
            }

            if (zones.Count == 0)
            {
                _playerToZones.Remove(playerId);
                _logger.LogDebug("Removed player {PlayerId} from routing matrix (no zones remaining)", playerId);
            }

            // When the last zone is removed the player entry is already gone, and the event
            // carries the now empty set.
            var routingEvent = new RoutingChangedEvent { PlayerId = playerId, ZoneIds = zones };
            _ = _eventPublisher.PublishAsync(routingEvent);

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Clear all routes for a player.
    /// </summary>
    public Task ClearPlayerRoutesAsync(Guid playerId, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // The player's splitter streams are detached and freed along with the route set.
            FreeSplittersInternal(k => k.PlayerId == playerId);
            if (_playerToZones.Remove(playerId))
            {
                _logger.LogInformation("Cleared all routes for player {Player}", PlayerLabel(playerId));
                var routingEvent = new RoutingChangedEvent { PlayerId = playerId, ZoneIds = new HashSet<Guid>() };
                _ = _eventPublisher.PublishAsync(routingEvent);
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Clear all routes to a zone.
    /// </summary>
    public Task ClearZoneRoutesAsync(Guid zoneId, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Removing a zone from each set inside this loop is allowed because the dictionary
            // itself is not changed until the cleanup pass below.
            foreach (var (playerId, zones) in _playerToZones)
            {
                if (zones.Remove(zoneId)) _logger.LogInformation("Cleared route from player {Player} to zone {ZoneId}", PlayerLabel(playerId), zoneId);
            }

            // Players left with no zones are removed in a second pass, because a dictionary cannot
            // be changed while it is enumerated.
            foreach (var playerId in _playerToZones.Where(kvp => kvp.Value.Count == 0).Select(kvp => kvp.Key).ToList()) _playerToZones.Remove(playerId);
            FreeSplittersInternal(k => k.ZoneId == zoneId);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Detach from their mixers and free every tracked splitter whose key matches.
    /// Must be called with _lock held.
    /// </summary>
    private void FreeSplittersInternal(Func<(Guid PlayerId, Guid ZoneId), bool> match)
    {
        foreach (var key in _splitterStreams.Keys.Where(match).ToList())
        {
            var handle = _splitterStreams[key];
            BassMix.MixerRemoveChannel(handle);
            Bass.StreamFree(handle);
            _splitterStreams.Remove(key);
        }
    }

    /// <summary>
    /// Clear all player routes (preserves zone mixers).
    /// </summary>
    public Task ClearAllPlayerRoutesAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Splitters are detached and freed before the maps are cleared; zone and device mixers
            // are kept, so routing can start again without a device rebuild.
            foreach (var ((playerId, zoneId), splitterStream) in _splitterStreams)
            {
                BassMix.MixerRemoveChannel(splitterStream);
                Bass.StreamFree(splitterStream);
                _logger.LogDebug("Freed splitter {Handle} for player {Player} zone {Zone}", splitterStream, playerId, zoneId);
            }

            _splitterStreams.Clear();
            _playerToZones.Clear();

            _logger.LogInformation("Cleared all player routes (zone mixers preserved)");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Get all zones a player is routed to.
    /// </summary>
    public Task<IReadOnlySet<Guid>> GetPlayerRoutesAsync(Guid playerId, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // The returned set is the live internal set, not a copy, unlike GetMatrixAsync.
            return _playerToZones.TryGetValue(playerId, out var zones) ? Task.FromResult<IReadOnlySet<Guid>>(zones) : Task.FromResult<IReadOnlySet<Guid>>(new HashSet<Guid>());
        }
    }

    /// <summary>
    /// Get all players routed to a zone.
    /// </summary>
    public Task<IReadOnlySet<Guid>> GetZoneRoutesAsync(Guid zoneId, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var players = _playerToZones.Where(kvp => kvp.Value.Contains(zoneId)).Select(kvp => kvp.Key).ToHashSet();
            return Task.FromResult<IReadOnlySet<Guid>>(players);
        }
    }

    /// <summary>
    /// Get complete routing matrix.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, IReadOnlySet<Guid>>> GetMatrixAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var result = new Dictionary<Guid, IReadOnlySet<Guid>>();
            foreach (var (playerId, zones) in _playerToZones)
            {
                // Each set is copied so the result does not change when routing changes later.
                result[playerId] = new HashSet<Guid>(zones);
            }
            return Task.FromResult<IReadOnlyDictionary<Guid, IReadOnlySet<Guid>>>(result);
        }
    }

    /// <summary>
    /// Set complete routing matrix (replaces all routes).
    /// </summary>
    public Task SetMatrixAsync(IDictionary<Guid, IEnumerable<Guid>> routes, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // The route table is replaced; splitters of dropped routes are freed, and no new
            // splitter streams are built here.
            _playerToZones.Clear();
            foreach (var (playerId, zoneIds) in routes) _playerToZones[playerId] = [.. zoneIds];
            FreeSplittersInternal(k => !(_playerToZones.TryGetValue(k.PlayerId, out var kept) && kept.Contains(k.ZoneId)));
            _logger.LogInformation("Matrix routing updated: {PlayerCount} players configured", routes.Count);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Mix matrix placing a zone mixer's channels on a device mixer: device channel
    /// ChannelIndex takes zone channel 0 and, for a stereo zone, device channel
    /// ChannelIndex+1 takes zone channel 1. All other device channels get nothing.
    /// </summary>
    private static float[,] BuildZoneMatrix(int deviceChannelCount, Zone zone)
    {
        // Rows are device channels and columns are zone channels; example: an 8-channel device and
        // a stereo zone at ChannelIndex 2 give an 8x2 matrix with [2,0] = 1 and [3,1] = 1.
        var channels = new float[deviceChannelCount, zone.IsStereo ? 2 : 1];
        // An out-of-range ChannelIndex leaves the matrix all zero, so the zone stays silent
        // instead of throwing.
        if (zone.ChannelIndex >= 0 && zone.ChannelIndex < deviceChannelCount) channels[zone.ChannelIndex, 0] = 1f;
        // A stereo zone on the last device channel loses its right channel, because ChannelIndex +
        // 1 falls outside the device.
        if (zone.IsStereo && zone.ChannelIndex + 1 < deviceChannelCount) channels[zone.ChannelIndex + 1, 1] = 1f;
        return channels;
    }

    /// <summary>
    /// Channel map for a per-zone split stream: for a STEREO zone whose source is mono,
    /// the single source channel feeds both splitter channels. Otherwise null (the
    /// default mapping).
    /// </summary>
    private static int[]? SplitterChannelMap(int sourceStream, bool zoneIsStereo)
    {
        if (!zoneIsStereo) return null;
        // Map [0, 0, -1] feeds source channel 0 to both splitter channels; the -1 ends the list. A
        // source whose info cannot be read keeps the default mapping.
        if (Bass.ChannelGetInfo(sourceStream, out var si) && si.Channels == 1)
            return [0, 0, -1];
        return null;
    }

    /// <summary>
    /// Initialize zone mixers and device mixers for every device, then start ASIO
    /// processing for the ASIO devices.
    /// Should be called after device engine is initialized and zones are loaded.
    /// </summary>
    public async Task InitializeMixersAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Registered inside the lock so the engine can ask for a device rebuild once the
            // mixers exist.
            if (_audioEngine is BassAudioEngine bassEngine)
                bassEngine.SetDeviceRebuildCallback((deviceId, ct) => RebuildDeviceAsync(deviceId, ct));

            // .Result blocks while _lock is held.
            var devices = _audioEngine.GetDevicesAsync(cancellationToken).Result;

            // Get "No Sound" handle for non-hardware device mixers
            Bass.CurrentDevice = 0; // 0 = No Sound
            _logger.LogDebug("Set BASS current device to 0 (No Sound) for mixer creation");

            foreach (var device in devices) BuildDeviceMixers(device);
            
            // Start ASIO processing for all ASIO devices at device level
            // This must happen AFTER all mixers are added to the device
            var asioDevices = devices.Where(d => d.DeviceType == DeviceType.Asio).ToList();
            // Each ASIO device is started only after all of its channels are enabled; channels
            // enabled after Start are not part of the running session.
            foreach (var asioDevice in asioDevices) StartAsioDevice(asioDevice);
            
            _logger.LogInformation("Initialized {Count} zone mixers for non-ASIO devices and {AsioCount} ASIO devices", _zoneMixers.Count, asioDevices.Count);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Create every zone mixer on a device and attach them to the device's output:
    /// ASIO channels, a WASAPI device mixer, or DirectSound speaker bridges.
    /// Shared by the startup init above and RebuildDeviceAsync.
    /// </summary>
    private void BuildDeviceMixers(Device device)
    {
        // A device without zones gets no mixers and no output stream at all.
        if (device.Zones.Count == 0) return;

        // Zone info is recorded before the mixers are created, so zones whose mixer fails still
        // show in the ASIO and stream zone queries.
        foreach (var zone in device.Zones)
            _zoneInfo[zone.Id] = (device, zone);

        var isAsio = device.DeviceType == DeviceType.Asio;
        var isWasapi = device.DeviceType == DeviceType.Wasapi;

        // Zone mixers are decoding streams, created on the No Sound device.
        Bass.CurrentDevice = 0;

        foreach (var zone in device.Zones)
        {
            var ch = zone.IsStereo ? 2 : 1;
            var zoneMixer = BassMix.CreateMixerStream(_audioEngine.SampleRate, ch, BassFlags.Float | BassFlags.Decode | BassFlags.MixerNonStop);
            if (zoneMixer != 0)
            {
                _zoneMixers[zone.Id] = zoneMixer;
                _logger.LogDebug("Created mixer for zone {ZoneId} ({ZoneName}), channel {Channel}", zone.Id, zone.Name, zone.ChannelIndex);
            }
            else
            {
                _logger.LogWarning("Failed to create mixer for zone {ZoneId}: {Error}", zone.Id, Bass.LastError);
            }
        }

        if (isAsio)
        {
            // ASIO: each zone mixer feeds its own channel(s) on the device directly.
            BassAsio.CurrentDevice = device.NativeId;

            foreach (var zone in device.Zones)
            {
                if (_zoneMixers.TryGetValue(zone.Id, out var zoneMixer))
                {
                    // Mono zones consume ONE channel.
                    // Only stereo zones get both channels enabled.
                    if (BassAsio.ChannelEnableBass(false, zone.ChannelIndex, zoneMixer, zone.IsStereo))
                    {
                        _logger.LogInformation("Enabled ASIO channel {Channel} for zone {Zone} on device {Device} (stereo={Stereo})",
                            zone.ChannelIndex, zone.Name, device.Name, zone.IsStereo);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to enable ASIO channel {Channel} for zone {Zone}: {Error}",
                            zone.ChannelIndex, zone.Name, BassAsio.LastError);
                    }
                }
            }
        }
        else if (isWasapi)
        {
            try
            {
                // Release any earlier output on this endpoint before initializing it again.
                try
                {
                    // Freeing any earlier WASAPI session on this endpoint lets Init succeed when
                    // the device is being rebuilt; a BassException here only means nothing was
                    // initialized.
                    BassWasapi.CurrentDevice = device.NativeId;
                    BassWasapi.Free();
                }
                catch (BassException)
                {
                    // Not initialized
                }

                var nativeId = device.NativeId;
                var chans = device.ChannelCount;

                // Device mixer at the given rate, with every zone mixer of the device
                // attached through its channel matrix.
                int CreateDeviceMixerFor(int mixerRate)
                {
                    var mixer = BassMix.CreateMixerStream(mixerRate, chans, BassFlags.Float | BassFlags.Decode | BassFlags.MixerNonStop);
                    if (mixer == 0) return 0;

                    // The device mixer is recorded before zones are attached, so a failure path
                    // that removes it from _deviceMixers also covers a partly wired mixer.
                    _deviceMixers[device.Id] = mixer;
                    foreach (var zone in device.Zones)
                    {
                        if (_zoneMixers.TryGetValue(zone.Id, out var zoneMixerHandle)
                            && BassMix.MixerAddChannel(mixer, zoneMixerHandle, BassFlags.MixerChanMatrix | BassFlags.MixerChanBuffer))
                        {
                            // The matrix is applied only after the zone mixer joins the device
                            // mixer, because the matrix is a property of the mixer channel and has
                            // no effect before the add.
                            BassMixAot.ChannelSetMatrix(zoneMixerHandle, BuildZoneMatrix(chans, zone));
                        }
                    }

                    return mixer;
                }

                bool wantExclusive = ResolveWantExclusive(device);
                // A rate of 0 means no exclusive format was accepted, or exclusive was not
                // requested; either way the shared path below is taken.
                int rate = wantExclusive ? PickExclusiveOutputRate(nativeId, chans) : 0;
                bool rateOk = rate != 0;

                if (wantExclusive && !rateOk)
                {
                    _logger.LogWarning(
                        "WASAPI exclusive output requested but {Device} supports no exclusive format at {Chans}ch; using Shared (front pair only on multichannel cards)",
                        device.Name, chans);
                }

                // Shared mode and failed exclusive negotiation both fall back to the engine rate
                // for the device mixer.
                int initRate = rateOk ? rate : _audioEngine.SampleRate;
                int deviceMixer = CreateDeviceMixerFor(initRate);

                if (deviceMixer != 0)
                {
                    var wasapiCallback = new WasapiProcedure((buffer, length, user) =>
                    {
                        // Stamp every pull so the probe can tell whether callbacks still arrive.
                        _wasapiLastCallbackTicks[nativeId] = Environment.TickCount64;
                        // Each pull copies the requested byte count straight from the device mixer
                        // whose handle was passed as the user value; the return value is the byte
                        // count BASS produced, so a short read reaches WASAPI as a short buffer.
                        return Bass.ChannelGetData((int)user, buffer, length);
                    });
                    // The delegate is stored so the managed callback stays reachable for as long
                    // as native WASAPI may call it; dropping this entry while the device is
                    // initialized would let the collector reclaim it.
                    _wasapiProcs[nativeId] = wasapiCallback;

                    // Clamp BufferMs into a sane envelope so a misconfigured
                    // (0 / negative / huge) value can't bite at WASAPI_Init time.
                    float periodSeconds = Math.Clamp(_appSettings.WasapiOutputBufferMs, 10, 200) / 1000f;

                    bool initialized = false;
                    string negotiated = "Shared";

                    if (rateOk)
                    {
                        // Raw is tried first and plain exclusive second; the first Init that
                        // succeeds decides the reported mode, so the order of this array sets
                        // which mode is preferred.
                        var wasapiAttempts = new (WasapiInitFlags Flags, string Mode)[]
                        {
                            (WasapiInitFlags.Exclusive | WasapiInitFlags.EventDriven | WasapiInitFlags.Raw, "Exclusive+Raw"),
                            (WasapiInitFlags.Exclusive | WasapiInitFlags.EventDriven, "Exclusive"),
                        };
                        foreach (var attempt in wasapiAttempts)
                        {
                            if (BassWasapi.Init(nativeId, initRate, chans, attempt.Flags, periodSeconds, 0, wasapiCallback, deviceMixer))
                            {
                                initialized = true;
                                negotiated = attempt.Mode;
                                break;
                            }

                            _logger.LogWarning(
                                "WASAPI {Mode} init failed for {Device}: {Error}",
                                attempt.Mode, device.Name, Bass.LastError);
                        }

                        // Exclusive refused: fall back to Shared at the engine rate,
                        // with a device mixer rebuilt for that rate.
                        if (!initialized)
                        {
                            // The device mixer built for the exclusive rate is freed before a new
                            // one is built, because its rate may differ from the engine rate that
                            // shared mode uses.
                            if (_deviceMixers.Remove(device.Id, out var failedMixer))
                                Bass.StreamFree(failedMixer);

                            // Shared mode runs at the engine rate, so the fallback mixer and the
                            // Init call must both use it rather than the exclusive pick.
                            initRate = _audioEngine.SampleRate;

                            deviceMixer = CreateDeviceMixerFor(initRate);
                            if (deviceMixer != 0)
                            {
                                // Shared fallback uses fixed buffer and period values (0.1 s and
                                // 0.05 s) instead of the clamped setting used for the exclusive
                                // attempts.
                                initialized = BassWasapi.Init(nativeId, initRate, chans,
                                    WasapiInitFlags.Buffer, 0.1f, 0.05f, wasapiCallback, deviceMixer);
                            }
                        }
                    }
                    else
                    {
                        initialized = BassWasapi.Init(nativeId, initRate, chans,
                            WasapiInitFlags.Buffer, 0.1f, 0.05f, wasapiCallback, deviceMixer);
                    }

                    if (initialized)
                    {
                        if (BassWasapi.Start())
                        {
                            // Log the negotiated format, not only what was requested.
                            int effectiveRate = initRate;
                            int effectiveChans = chans;
                            if (BassWasapi.GetInfo(out WasapiInfo info))
                            {
                                effectiveRate = info.Frequency;
                                effectiveChans = info.Channels;
                            }

                            _logger.LogInformation(
                                "Started WASAPI playback for device {Device} (ID: {DeviceId}) mode={Mode} requested={ReqRate}Hz/{ReqChans}ch negotiated={NegRate}Hz/{NegChans}ch",
                                device.Name, nativeId, negotiated, initRate, chans, effectiveRate, effectiveChans);

                            // The output state is recorded only once Start succeeds, so
                            // IsDeviceOutputRunning stays false for a device that initialized but
                            // never started.
                            _deviceOutputStates[device.Id] = new DeviceOutputState(
                                Requested: wantExclusive ? "Exclusive" : "Shared",
                                Effective: negotiated,
                                ExclusiveFallback: wantExclusive && negotiated == "Shared");
                            // A successful start clears any earlier open error, so
                            // GetDeviceOpenErrors lists only devices still failing.
                            _deviceOpenErrors.TryRemove(device.Id, out _);
                        }
                        else
                        {
                            var err = Bass.LastError;
                            _logger.LogWarning("Failed to start WASAPI playback for {Device}: {Error}",
                                device.Name, err);
                            RecordOpenFailure(device, err);
                        }
                    }
                    else
                    {
                        var initErr = Bass.LastError;
                        _logger.LogWarning(
                            "Failed to initialize WASAPI device {Device} with callback: {Error}",
                            device.Name, initErr);
                        RecordOpenFailure(device, initErr);
                        // The callback is dropped only after Init fails, since no native WASAPI
                        // session refers to it at that point.
                        _wasapiProcs.Remove(nativeId);
                        if (_deviceMixers.Remove(device.Id, out var devMixer))
                        {
                            Bass.StreamFree(devMixer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing WASAPI device {Device}", device.Name);
            }
        }
        else
        {
            // DirectSound: each zone mixer is played through its own stream on the
            // device, placed on the zone's speakers.
            foreach (var zone in device.Zones)
            {
                if (_zoneMixers.TryGetValue(zone.Id, out var zoneMixerH))
                {
                    // Speaker pair index is derived from the zone channel: ChannelIndex 0 or 1
                    // gives pair 1, 2 or 3 gives pair 2, 4 or 5 gives pair 3, and so on, shifted
                    // into the speaker bits starting at bit 24.
                    var speakerPair = (BassFlags)((zone.ChannelIndex / 2 + 1) << 24);
                    // A stereo zone takes the whole speaker pair; a mono zone takes one side of
                    // it, left for an even ChannelIndex and right for an odd one (ChannelIndex 3
                    // gives pair 2, right).
                    var bridgeFlags = zone.IsStereo
                        ? speakerPair
                        : speakerPair | (zone.ChannelIndex % 2 == 0 ? BassFlags.SpeakerLeft : BassFlags.SpeakerRight);
                    var channelCount = zone.IsStereo ? 2 : 1;

                    Bass.CurrentDevice = device.NativeId;
                    // The handle is copied into a local so the bridge callback reads a fixed zone
                    // mixer, independent of later loop iterations.
                    int zm = zoneMixerH;
                    var bridgeProc = new StreamProcedure((handle, buffer, length, user) => Bass.ChannelGetData(zm, buffer, length));
                    var bridge = Bass.CreateStream(_audioEngine.SampleRate, channelCount,
                        BassFlags.Float | bridgeFlags, bridgeProc);

                    if (bridge != 0 && Bass.ChannelPlay(bridge, false))
                    {
                        _dsZoneBridges[zone.Id] = bridge;
                        // The bridge delegate is kept alongside its stream so the collector cannot
                        // reclaim it while BASS still calls into it.
                        _dsZoneBridgeProcs[zone.Id] = bridgeProc;

                        _logger.LogInformation("Started DirectSound speaker bridge for zone {Zone} on {Device}: ch{Ch} ({Chans}ch) speakerFlag=0x{Flag:X}",
                            zone.Name, device.Name, zone.ChannelIndex, channelCount, (int)bridgeFlags);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to start DirectSound speaker bridge for zone {Zone} on {Device}: {Error}",
                            zone.Name, device.Name, Bass.LastError);

                        // A bridge that was created but failed to play is freed here so that only
                        // started bridges are ever tracked.
                        if (bridge != 0) Bass.StreamFree(bridge);
                    }
                }
            }
        }
    }

    /// <summary>
    /// First sample rate, in preference order, that the device accepts for exclusive
    /// WASAPI output at the given channel count, as checked with BassWasapi.CheckFormat.
    /// 0 = none of them worked; the caller falls back to shared mode.
    /// </summary>
    private int PickExclusiveOutputRate(int nativeId, int chans)
    {
        // The engine rate is tried first so exclusive output needs no resampling; the common rates
        // follow in order of preference.
        foreach (int rate in new[] { _audioEngine.SampleRate, 48000, 44100, 96000, 88200, 192000 })
        {
            // Skips a non-positive engine rate, so an engine rate of 0 leaves the fixed list.
            if (rate <= 0) continue;
            var fmt = BassWasapi.CheckFormat(nativeId, rate, chans, WasapiInitFlags.Exclusive);
            if (fmt != WasapiFormat.Unknown) return rate;
        }

        return 0;
    }

    /// <summary>
    /// Start ASIO playback for a device (called after all mixers are added).
    /// </summary>
    private void StartAsioDevice(Device asioDevice)
    {
        BassAsio.CurrentDevice = asioDevice.NativeId;

        if (BassAsio.Start(0, 0))
        {
            _logger.LogInformation("Started ASIO playback for device {Device} (ID: {DeviceId})",
                asioDevice.Name, asioDevice.NativeId);
        }
        else if (BassAsio.LastError != Errors.Already)
        {
            _logger.LogWarning("Failed to start ASIO playback for device {Device}: {Error}",
                asioDevice.Name, BassAsio.LastError);
        }
    }

    /// <summary>
    /// Pause all splitter streams for a player (used when pausing a player).
    /// </summary>
    public void PausePlayer(Guid playerId)
    {
        lock (_lock)
        {
            var pausedCount = 0;
            foreach (var ((pId, zoneId), splitterStream) in _splitterStreams)
            {
                if (pId == playerId)
                {
                    BassMix.ChannelFlags(splitterStream, BassFlags.MixerChanPause, BassFlags.MixerChanPause);
                    pausedCount++;
                }
            }
            if (pausedCount > 0)
            {
                _logger.LogDebug("Paused {Count} splitter streams for player {PlayerId}", pausedCount, playerId);
            }
        }
    }

    /// <summary>
    /// Resume all splitter streams for a player (used when resuming a player).
    /// </summary>
    public void ResumePlayer(Guid playerId)
    {
        lock (_lock)
        {
            var resumedCount = 0;
            foreach (var ((pId, zoneId), splitterStream) in _splitterStreams)
            {
                if (pId == playerId)
                {
                    // Passing Default as the value and MixerChanPause as the mask clears only the
                    // pause flag and leaves the other mixer flags untouched.
                    BassMix.ChannelFlags(splitterStream, BassFlags.Default, BassFlags.MixerChanPause);
                    resumedCount++;
                }
            }
            if (resumedCount > 0)
            {
                _logger.LogDebug("Resumed {Count} splitter streams for player {PlayerId}", resumedCount, playerId);
            }
        }
    }

    /// <summary>
    /// True when at least one of the player's splitter channels into a zone mixer is
    /// not paused, i.e. the player is actually feeding an output mixer rather than
    /// merely being routed to it.
    /// </summary>
    public bool IsPlayerAudible(Guid playerId)
    {
        lock (_lock)
        {
            foreach (var ((pId, _), splitterStream) in _splitterStreams)
            {
                if (pId != playerId) continue;
                // A zero mask only reads the flags, so this check never changes the splitter.
                if ((BassMix.ChannelFlags(splitterStream, BassFlags.Default, BassFlags.Default) & BassFlags.MixerChanPause) == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Rebuild one device after its zone layout changed. When zones were only added to
    /// a device with a device mixer, the new zones are attached in place; otherwise the
    /// device's zone mixers are freed and rebuilt. Affected routes are re-applied afterwards.
    /// </summary>
    public Task RebuildDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        // .Result blocks the caller until the engine returns the device list.
        var dev = _audioEngine.GetDevicesAsync(cancellationToken).Result.FirstOrDefault(d => d.Id == deviceId);
        if (dev == null)
        {
            // Device is gone: release whatever is still held for it.
            lock (_lock)
            {
                // A device that has disappeared still has its zones, splitters and device mixer
                // released here.
                var staleZones = _zoneInfo.Where(kvp => kvp.Value.Device.Id == deviceId)
                    .Select(kvp => kvp.Key).ToList();
                foreach (var zid in staleZones) FreeZoneMixerInternal(zid);
                if (_deviceMixers.Remove(deviceId, out var dmH)) Bass.StreamFree(dmH);
                _deviceOutputStates.TryRemove(deviceId, out _);
            }

            return Task.CompletedTask;
        }

        var playersToReroute = new List<(Guid PlayerId, List<Guid> ZoneIds)>();
        bool hotAdded = false;

        lock (_lock)
        {
            var newZones = dev.Zones;
            var newZoneIds = newZones.Select(z => z.Id).ToHashSet();
            var existingZones = _zoneInfo.Where(kvp => kvp.Value.Device.Id == deviceId)
                .Select(kvp => kvp.Value.Zone).ToList();
            var existingZoneIds = existingZones.Select(z => z.Id).ToHashSet();

            bool isAsio = dev.DeviceType == DeviceType.Asio;
            bool deviceMixerExists = _deviceMixers.TryGetValue(deviceId, out var existingDeviceMixer);
            var removedZoneIds = existingZoneIds.Except(newZoneIds).ToList();
            var addedZones = newZones.Where(z => !existingZoneIds.Contains(z.Id)).ToList();
            // True when every existing zone keeps its ChannelIndex and stereo flag; a moved or
            // resized zone needs a full rebuild because its matrix and channel count change.
            var oldZonesUnchanged = existingZones.All(ez =>
            {
                var nz = newZones.FirstOrDefault(z => z.Id == ez.Id);
                return nz != null && nz.ChannelIndex == ez.ChannelIndex && nz.IsStereo == ez.IsStereo;
            });

            // HOT-ADD path: only new zones on a device that already has a device mixer.
            if (!isAsio && deviceMixerExists && removedZoneIds.Count == 0 && oldZonesUnchanged && addedZones.Count > 0)
            {
                Bass.CurrentDevice = 0;

                bool addsOk = true;
                foreach (var zone in addedZones)
                {
                    int mixerCh = zone.IsStereo ? 2 : 1;

                    var zoneMixer = BassMix.CreateMixerStream(_audioEngine.SampleRate,
                        mixerCh, BassFlags.Float | BassFlags.Decode | BassFlags.MixerNonStop);
                    if (zoneMixer == 0)
                    {
                        _logger.LogWarning("Hot-add: failed to create mixer for zone {ZoneId}: {Error}", zone.Id, Bass.LastError);
                        addsOk = false;
                        // A failed add stops the loop and goes to the full rebuild, which frees
                        // any zones already hot-added because they are now in _zoneInfo for this
                        // device.
                        break;
                    }

                    if (!BassMix.MixerAddChannel(existingDeviceMixer, zoneMixer, BassFlags.MixerChanMatrix | BassFlags.MixerChanBuffer)
                        || !BassMixAot.ChannelSetMatrix(zoneMixer, BuildZoneMatrix(dev.ChannelCount, zone)))
                    {
                        _logger.LogWarning("Hot-add: failed to wire zone {ZoneId} into device mixer: {Error}", zone.Id, Bass.LastError);
                        Bass.StreamFree(zoneMixer);
                        addsOk = false;
                        break;
                    }

                    _zoneMixers[zone.Id] = zoneMixer;
                    _zoneInfo[zone.Id] = (dev, zone);
                    _logger.LogInformation("Hot-added zone {ZoneId} ({ZoneName}) to device {Device}", zone.Id, zone.Name, dev.Name);
                }

                if (addsOk)
                {
                    // Restore players already routed to one of the new zones but without a splitter there.
                    var addedZoneIds = addedZones.Select(z => z.Id).ToHashSet();
                    foreach (var (playerId, zones) in _playerToZones)
                    {
                        // Only routes without a splitter on the new zone are listed; they are
                        // applied after the lock is released.
                        var toRestoreZones = zones.Where(z => addedZoneIds.Contains(z) && !_splitterStreams.ContainsKey((playerId, z))).ToList();
                        if (toRestoreZones.Count > 0) playersToReroute.Add((playerId, toRestoreZones));
                    }

                    _logger.LogInformation("Hot-add complete for device {Device}: {Count} zone(s) added, re-applying {RouteCount} orphaned route(s)",
                        dev.Name, addedZones.Count, playersToReroute.Count);
                    hotAdded = true;
                }
                else
                {
                    _logger.LogWarning("Hot-add failed for device {Device}; falling back to full rebuild", dev.Name);
                }
            }

            if (!hotAdded)
            {
                // FULL REBUILD path: free this device's zone mixers and splitters, then
                // rebuild the device from its current zones and restore every route to
                // a zone that still belongs to it.
                var oldZoneIds = existingZoneIds.Union(_zoneMixers.Keys.Where(zid => _zoneInfo.TryGetValue(zid, out var info) && info.Device.Id == deviceId)).ToHashSet();

                foreach (var (playerId, zones) in _playerToZones)
                {
                    // Routes to zones the device no longer has are dropped; routes to zones that
                    // remain are kept and restored below.
                    zones.RemoveWhere(z => oldZoneIds.Contains(z) && !newZoneIds.Contains(z));
                    var toRestore = zones.Where(newZoneIds.Contains).ToList();
                    if (toRestore.Count > 0) playersToReroute.Add((playerId, toRestore));
                }

                foreach (var playerId in _playerToZones.Where(kvp => kvp.Value.Count == 0).Select(kvp => kvp.Key).ToList()) _playerToZones.Remove(playerId);

                FreeSplittersInternal(k => oldZoneIds.Contains(k.ZoneId));

                foreach (var zid in oldZoneIds)
                {
                    if (_dsZoneBridges.Remove(zid, out var bridge)) Bass.StreamFree(bridge);
                    _dsZoneBridgeProcs.Remove(zid);
                    if (_zoneMixers.Remove(zid, out var oldZoneMixer)) Bass.StreamFree(oldZoneMixer);
                    _zoneInfo.Remove(zid);
                }

                if (dev.DeviceType == DeviceType.Wasapi)
                {
                    // The WASAPI session is freed before the device is rebuilt so Init in
                    // BuildDeviceMixers can open the endpoint again.
                    try { BassWasapi.CurrentDevice = dev.NativeId; BassWasapi.Free(); } catch (BassException) { /* Already free */ }
                    _wasapiProcs.Remove(dev.NativeId);
                    _deviceOutputStates.TryRemove(deviceId, out _);
                }
                else if (isAsio)
                {
                    // ASIO is stopped so its channels can be enabled again when the device is
                    // rebuilt.
                    try { BassAsio.CurrentDevice = dev.NativeId; BassAsio.Stop(); } catch (BassException) { /* Already stopped */ }
                }

                if (_deviceMixers.Remove(deviceId, out var oldDevMixer))
                    Bass.StreamFree(oldDevMixer);

                BuildDeviceMixers(dev);

                if (isAsio)
                {
                    StartAsioDevice(dev);
                }
            }
        }

        // Routes are re-applied outside the lock, because RouteAsync takes _lock itself and then
        // runs the ducking callbacks.
        foreach (var (pid, zids) in playersToReroute)
            RouteAsync(pid, zids, false, cancellationToken).GetAwaiter().GetResult();

        _logger.LogInformation("{Mode} device {DeviceId}; re-applied routes for {Count} player(s)",
            hotAdded ? "Hot-added" : "Rebuilt", deviceId, playersToReroute.Count);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Free a zone mixer, its DirectSound bridge and its feeding splitter streams.
    /// Must be called with _lock held.
    /// </summary>
    private void FreeZoneMixerInternal(Guid zoneId)
    {
        FreeSplittersInternal(k => k.ZoneId == zoneId);

        if (_dsZoneBridges.Remove(zoneId, out var bridge))
        {
            Bass.StreamFree(bridge);
        }
        _dsZoneBridgeProcs.Remove(zoneId);

        if (_zoneMixers.Remove(zoneId, out var zoneMixer))
        {
            // A stream zone mixer may itself be a mixer channel, so it is detached before it is
            // freed.
            BassMix.MixerRemoveChannel(zoneMixer);
            Bass.StreamFree(zoneMixer);
            _logger.LogInformation("Freed zone mixer {Handle} for zone {ZoneId}", zoneMixer, zoneId);
        }

        _zoneInfo.Remove(zoneId);
    }

    /// <summary>
    /// Remove a zone mixer.
    /// </summary>
    public Task RemoveZoneMixerAsync(Guid zoneId, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            FreeZoneMixerInternal(zoneId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Take over splitter streams created elsewhere for a player, one per zone,
    /// replacing (and freeing) any splitter already tracked for that zone.
    /// </summary>
    public Task AdoptSplittersAsync(Guid playerId, IDictionary<Guid, int> splitters, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            foreach (var (zoneId, splitter) in splitters)
            {
                if (!_playerToZones.ContainsKey(playerId)) _playerToZones[playerId] = [];
                _playerToZones[playerId].Add(zoneId);

                if (_splitterStreams.TryGetValue((playerId, zoneId), out var oldSplitter))
                {
                    BassMix.MixerRemoveChannel(oldSplitter);
                    Bass.StreamFree(oldSplitter);
                    _logger.LogDebug("Replaced old splitter {Old} with adopted splitter {New} for player {Id} zone {Zone}",
                        oldSplitter, splitter, playerId, zoneId);
                }
                else
                {
                    _logger.LogDebug("Adopted new splitter {New} for player {Id} zone {Zone}", splitter, playerId, zoneId);
                }

                // The adopted handle replaces any tracked one; its feed into a zone mixer is set
                // up by the caller.
                _splitterStreams[(playerId, zoneId)] = splitter;
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Probe every output-capable device (WASAPI or ASIO).
    ///
    /// Each read is wrapped individually and produces NULL on failure, never reuses a
    /// stale value or omits the row: a single failing device must not take the whole
    /// row set with it.
    /// </summary>
    public List<OutputDeviceProbe> ProbeOutputDevices(IReadOnlyList<Device> devices)
    {
        var results = new List<OutputDeviceProbe>(devices.Count);

        foreach (var device in devices)
        {
            if (device.DeviceType != DeviceType.Wasapi && device.DeviceType != DeviceType.Asio)
                continue;

            bool? wasapiIsStarted = null, wasapiIsEnabled = null, wasapiIsInitialized = null,
                wasapiIsDefault = null, wasapiIsLoopback = null;
            int? wasapiMixFreq = null, wasapiMixChans = null;
            float? wasapiBufferLength = null;
            long? wasapiCallbackAgeMs = null;
            bool? asioInfoOk = null;
            int? asioInputChannelCount = null, asioOutputChannelCount = null,
                asioBufferGranularity = null, asioMinBufferLength = null,
                asioMaxBufferLength = null, asioPreferredBufferLength = null;
            double? asioRate = null, asioCpuPercent = null;
            int[]? asioActiveOutputChannels = null;
            int? bassLastErrorCode = null;
            string? probeError = null;

            try
            {
                if (device.DeviceType == DeviceType.Wasapi)
                {
                    wasapiCallbackAgeMs = GetWasapiCallbackAgeMs(device.NativeId);

                    // BASS_WASAPI state is per thread and per current device, so the device is
                    // selected before each read.
                    BassWasapi.CurrentDevice = device.NativeId;
                    try { wasapiIsStarted = BassWasapi.IsStarted; }
                    catch (Exception ex) { probeError = Append(probeError, $"IsStarted: {ex.Message}"); }
                    try
                    {
                        var info = BassWasapi.GetDeviceInfo(device.NativeId);
                        wasapiIsEnabled = info.IsEnabled;
                        wasapiIsInitialized = info.IsInitialized;
                        wasapiIsDefault = info.IsDefault;
                        wasapiIsLoopback = info.IsLoopback;
                        wasapiMixFreq = info.MixFrequency;
                        wasapiMixChans = info.MixChannels;
                    }
                    catch (Exception ex) { probeError = Append(probeError, $"GetDeviceInfo: {ex.Message}"); }
                    try
                    {
                        if (BassWasapi.GetInfo(out var wasapiInfo))
                        {
                            wasapiBufferLength = wasapiInfo.BufferLength;
                        }
                    }
                    catch (Exception ex) { probeError = Append(probeError, $"GetInfo: {ex.Message}"); }
                }
                else
                {
                    BassAsio.CurrentDevice = device.NativeId;

                    try
                    {
                        asioInfoOk = BassAsio.GetInfo(out var info);
                        if (asioInfoOk.Value)
                        {
                            asioInputChannelCount = info.Inputs;
                            asioOutputChannelCount = info.Outputs;
                            asioBufferGranularity = info.BufferLengthGranularity;
                            asioMinBufferLength = info.MinBufferLength;
                            asioMaxBufferLength = info.MaxBufferLength;
                            asioPreferredBufferLength = info.PreferredBufferLength;
                        }
                    }
                    catch (Exception ex) { probeError = Append(probeError, $"GetInfo: {ex.Message}"); }

                    try { asioRate = BassAsio.Rate; }
                    catch (Exception ex) { probeError = Append(probeError, $"Rate: {ex.Message}"); }

                    try { asioCpuPercent = BassAsio.CPUUsage; }
                    catch (Exception ex) { probeError = Append(probeError, $"CPUUsage: {ex.Message}"); }

                    // Every output channel on the device that is currently active.
                    if (asioOutputChannelCount is { } totalOutCh)
                    {
                        var activeList = new List<int>(totalOutCh);
                        for (int ch = 0; ch < totalOutCh; ch++)
                        {
                            try
                            {
                                if (BassAsio.ChannelIsActive(false, ch) != AsioChannelActive.Disabled)
                                    activeList.Add(ch);
                            }
                            catch
                            {
                                // One unreadable channel must not sink the whole array.
                            }
                        }

                        asioActiveOutputChannels = activeList.ToArray();
                    }
                }

                // Read after all the calls above, so the code reflects the last BASS call of this
                // probe.
                bassLastErrorCode = (int)Bass.LastError;
            }
            catch (Exception ex)
            {
                probeError = Append(probeError, $"Probe: {ex.Message}");
            }

            results.Add(new OutputDeviceProbe(
                DeviceId: device.Id,
                DeviceName: device.Name,
                DeviceType: device.DeviceType,
                NativeDeviceId: device.NativeId,
                ChannelCount: device.ChannelCount,
                EngineSampleRate: _audioEngine.SampleRate,
                WasapiIsStarted: wasapiIsStarted,
                WasapiIsEnabled: wasapiIsEnabled,
                WasapiIsInitialized: wasapiIsInitialized,
                WasapiIsDefault: wasapiIsDefault,
                WasapiIsLoopback: wasapiIsLoopback,
                WasapiMixFreq: wasapiMixFreq,
                WasapiMixChans: wasapiMixChans,
                WasapiBufferLength: wasapiBufferLength,
                WasapiCallbackAgeMs: wasapiCallbackAgeMs,
                AsioInfoOk: asioInfoOk,
                AsioInputChannelCount: asioInputChannelCount,
                AsioOutputChannelCount: asioOutputChannelCount,
                AsioBufferGranularity: asioBufferGranularity,
                AsioMinBufferLength: asioMinBufferLength,
                AsioMaxBufferLength: asioMaxBufferLength,
                AsioPreferredBufferLength: asioPreferredBufferLength,
                AsioRate: asioRate,
                AsioCpuPercent: asioCpuPercent,
                AsioActiveOutputChannels: asioActiveOutputChannels,
                BassLastErrorCode: bassLastErrorCode,
                ProbeError: probeError));
        }

        return results;
    }

    /// <summary>Milliseconds since the device's WASAPI output callback last ran.
    /// Null = the callback has never run for that device this session.</summary>
    public long? GetWasapiCallbackAgeMs(int nativeDeviceId)
    {
        if (!_wasapiLastCallbackTicks.TryGetValue(nativeDeviceId, out var ticks)) return null;
        // TickCount64 is monotonic, so the age never runs backwards when the wall clock changes.
        return Environment.TickCount64 - ticks;
    }

    internal static string? Append(string? existing, string add) =>
        string.IsNullOrEmpty(existing) ? add : $"{existing} | {add}";

    /// <summary>
    /// Get mixer handle for a zone (player stream routed directly to this mixer).
    /// </summary>
    public int GetZoneMixerHandle(Guid zoneId)
    {
        lock (_lock)
        {
            return _zoneMixers.TryGetValue(zoneId, out var handle) ? handle : 0;
        }
    }

    /// <summary>
    /// Get the DirectSound speaker-bridge handle for a zone's mixer.
    /// </summary>
    public int GetZoneBridgeHandle(Guid zoneId)
    {
        lock (_lock)
        {
            return _dsZoneBridges.TryGetValue(zoneId, out var handle) ? handle : 0;
        }
    }

    /// <summary>
    /// Get all zone mixer handles grouped by zone ID.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> GetZoneMixers()
    {
        lock (_lock)
        {
            return new Dictionary<Guid, int>(_zoneMixers);
        }
    }

    /// <summary>
    /// Register a stream zone with its mixer handle for routing.
    /// </summary>
    public void RegisterStreamZone(Zone zone, int mixerHandle)
    {
        lock (_lock)
        {
            _zoneMixers[zone.Id] = mixerHandle;
            // Stream zones are linked to a shared pseudo device with Id Guid.Empty, so device
            // lookups never match a real device for them.
            _zoneInfo[zone.Id] = (StreamVirtualDevice, zone);
            _logger.LogInformation("Registered stream zone {ZoneId} ({Name}) mixer {Mixer}",
                zone.Id, zone.Name, mixerHandle);
        }
    }

    /// <summary>
    /// Unregister a stream zone.
    /// </summary>
    public void UnregisterStreamZone(Guid zoneId)
    {
        lock (_lock)
        {
            var keys = _splitterStreams.Keys.Where(k => k.ZoneId == zoneId).ToList();
            foreach (var key in keys)
            {
                var handle = _splitterStreams[key];
                try
                {
                    BassMix.MixerRemoveChannel(handle);
                    Bass.StreamFree(handle);
                }
                catch (DllNotFoundException)
                {
                    // BASS.Mix native library not available (test environment)
                }
                _splitterStreams.Remove(key);
            }

            // The mixer handle is untracked but not freed; it came from RegisterStreamZone's
            // caller.
            _zoneMixers.Remove(zoneId);
            _zoneInfo.Remove(zoneId);
            _logger.LogInformation("Unregistered stream zone {ZoneId}", zoneId);
        }
    }

    /// <summary>
    /// Re-apply routing to a rebuilt stream zone mixer for every player that is routed
    /// to the zone but has no splitter on it.
    /// </summary>
    /// <param name="zoneId">Zone whose mixer was rebuilt.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task ReapplyZoneRoutesAsync(Guid zoneId, CancellationToken cancellationToken = default)
    {
        List<Guid> orphanedPlayers;
        lock (_lock)
        {
            // A zone without a mixer has nothing to attach to, so routes are left pending.
            if (!_zoneMixers.ContainsKey(zoneId)) return;
            orphanedPlayers = _playerToZones
                .Where(kvp => kvp.Value.Contains(zoneId) && !_splitterStreams.ContainsKey((kvp.Key, zoneId)))
                .Select(kvp => kvp.Key)
                .ToList();
        }

        foreach (var playerId in orphanedPlayers)
        {
            // Each RouteAsync builds only the missing splitter, because existing ones are kept.
            await RouteAsync(playerId, [zoneId], false, cancellationToken).ConfigureAwait(false);
        }

        if (orphanedPlayers.Count > 0)
            _logger.LogInformation("Re-applied {Count} player route(s) to rebuilt stream zone {ZoneId}",
                orphanedPlayers.Count, zoneId);
    }

    /// <summary>
    /// Get all stream zone IDs.
    /// </summary>
    public IReadOnlySet<Guid> GetStreamZoneIds()
    {
        lock (_lock)
        {
            return _zoneInfo
                .Where(kvp => kvp.Value.Zone.Kind == ZoneKind.Stream)
                .Select(kvp => kvp.Key)
                .ToHashSet();
        }
    }

    /// <summary>
    /// All zones that any of the given players is routed to.
    /// </summary>
    public IReadOnlySet<Guid> GetZonesFedByPlayers(IReadOnlySet<Guid> playerIds)
    {
        var zones = new HashSet<Guid>();
        if (playerIds.Count == 0) return zones;

        lock (_lock)
        {
            foreach (var playerId in playerIds)
            {
                if (_playerToZones.TryGetValue(playerId, out var playerZones))
                    zones.UnionWith(playerZones);
            }
        }

        return zones;
    }

    /// <summary>
    /// Every ASIO zone, with its device native id, channel index and stereo flag.
    /// </summary>
    public IReadOnlyDictionary<Guid, (int DeviceIndex, int ChannelOffset, bool IsStereo)> GetAsioZoneInfo()
    {
        lock (_lock)
        {
            var result = new Dictionary<Guid, (int, int, bool)>();
            foreach (var (zoneId, (device, zone)) in _zoneInfo)
            {
                if (device.DeviceType == DeviceType.Asio)
                {
                    result[zoneId] = (device.NativeId, zone.ChannelIndex, zone.IsStereo);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// One splitter handle per player that currently has a splitter (the first one
    /// found), for metering. A player with no entry here has no splitter at all.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> GetPlayerMeteringHandles()
    {
        lock (_lock)
        {
            var dict = new Dictionary<Guid, int>();
            foreach (var kvp in _splitterStreams)
            {
                // The first splitter found for each player is the one kept; dictionary order
                // decides which zone it belongs to.
                if (!dict.ContainsKey(kvp.Key.PlayerId))
                    dict[kvp.Key.PlayerId] = kvp.Value;
            }

            return dict;
        }
    }

    /// <summary>
    /// All splitter handles that feed a zone's mixer.
    /// </summary>
    public IReadOnlyList<int> GetZoneSplitterHandles(Guid zoneId)
    {
        lock (_lock)
        {
            var list = new List<int>();
            foreach (var kvp in _splitterStreams)
            {
                if (kvp.Key.ZoneId == zoneId)
                    list.Add(kvp.Value);
            }

            return list;
        }
    }

    /// <summary>
    /// Every (player, zone) pair with a splitter feeding the given zone's mixer.
    /// </summary>
    public IReadOnlyList<(Guid PlayerId, Guid ZoneId)> GetZoneSplitterPairs(Guid zoneId)
    {
        lock (_lock)
        {
            var list = new List<(Guid PlayerId, Guid ZoneId)>();
            foreach (var kvp in _splitterStreams)
            {
                if (kvp.Key.ZoneId == zoneId)
                    list.Add((kvp.Key.PlayerId, kvp.Key.ZoneId));
            }

            return list;
        }
    }

    /// <summary>
    /// Get the splitter stream handle for a player/zone pair.
    /// </summary>
    public int GetSplitterHandle(Guid playerId, Guid zoneId)
    {
        lock (_lock)
        {
            return _splitterStreams.TryGetValue((playerId, zoneId), out var handle) ? handle : 0;
        }
    }

    /// <summary>
    /// Get a snapshot of the zones a player is routed to.
    /// </summary>
    public IReadOnlyCollection<Guid> GetPlayerZones(Guid playerId)
    {
        lock (_lock)
        {
            // A copy is returned, so callers can enumerate it without holding _lock.
            return !_playerToZones.TryGetValue(playerId, out var zones) ? Array.Empty<Guid>() : [.. zones];
        }
    }

    /// <summary>
    /// Set volume on all splitter streams for a player.
    /// </summary>
    public void SetPlayerVolume(Guid playerId, float volume)
    {
        lock (_lock)
        {
            var setCount = 0;
            foreach (var ((pId, zoneId), splitterStream) in _splitterStreams)
            {
                if (pId == playerId)
                {
                    if (Bass.ChannelSetAttribute(splitterStream, ChannelAttribute.Volume, volume))
                    {
                        setCount++;
                    }
                    else
                    {
                        _logger.LogWarning("Failed to set volume on splitter {Handle} for player {PlayerId}: {Error}",
                            splitterStream, playerId, Bass.LastError);
                    }
                }
            }
            
            if (setCount > 0)
            {
                _logger.LogDebug("Set volume {Volume} on {Count} splitter streams for player {PlayerId}", volume, setCount, playerId);
            }
        }
    }

    public Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Splitters are not freed here, and _splitterStreams is not cleared.
            foreach (var zoneMixer in _zoneMixers.Values) Bass.StreamFree(zoneMixer);
            foreach (var (_, bridge) in _dsZoneBridges) Bass.StreamFree(bridge);
            _dsZoneBridges.Clear();
            _dsZoneBridgeProcs.Clear();
            foreach (var deviceMixer in _deviceMixers.Values) Bass.StreamFree(deviceMixer);

            // Each WASAPI session is freed separately so one failure does not leave the other
            // devices open.
            foreach (var nativeId in _wasapiProcs.Keys)
            {
                 try
                 {
                     BassWasapi.CurrentDevice = nativeId;
                     BassWasapi.Free();
                 }
                 catch (BassException)
                 {
                     // Already freed; the remaining devices must still be released.
                 }
            }
            _wasapiProcs.Clear();

            _zoneMixers.Clear();
            _deviceMixers.Clear();
            _playerToZones.Clear();
            // Runtime negotiation/error state is moot once shutdown frees every device,
            // clear it so a post-shutdown probe never reports stale Exclusive/Shared truth.
            _deviceOutputStates.Clear();
            _deviceOpenErrors.Clear();
            _logger.LogInformation("Matrix router shut down");

            return Task.CompletedTask;
        }
    }
}
