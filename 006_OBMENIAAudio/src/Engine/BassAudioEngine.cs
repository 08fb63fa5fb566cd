using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ManagedBass;
using ManagedBass.Asio;
using ManagedBass.Fx;
using OBMENIA.Audio.Interop;
using ManagedBass.Wasapi;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Core.Utils;

namespace OBMENIA.Audio.Engine;

public sealed class BassAudioEngine : IAudioEngine
{
    private readonly ILogger<BassAudioEngine> logger;
    private readonly OBMENIA.Core.Domain.Entities.AppSettings settings;
    private readonly IZoneDefinitionStore zoneDefinitionStore;
    private readonly IEventPublisher eventPublisher;

    // Lock object for thread synchronization
    private readonly Lock _lock = new();

    // P/Invoke callback delegates — keep these fields alive for the engine's whole lifetime so the
    // GC never collects the delegates while BASS still holds the native function pointers.
    private WasapiNotifyProc? _wasapiNotifyProc;
    private AsioNotifyProc? _asioNotifyProc;

    // Coalesces the burst of notifications a single hardware event produces.
    private readonly DeviceAlertThrottle _alertThrottle;

    private bool _isInitialized;
    private readonly List<Device> _devices;
    private int _deviceCounter;
    private readonly List<InputDevice> _inputDevices;
    private int _inputDeviceCounter;

    // Callback to rebuild mixers when audio devices are incrementally refreshed
    private Func<Guid, CancellationToken, Task>? _deviceRebuildCallback;

    // Callback supplying the license-granted zone cap (null / 0 = unlimited).
    private Func<int> _maxZones = () => 0;

    // Tracks created ASIO input push streams so we can free them later.
    // Key: (deviceIndex, channelIndex). Only contains ASIO-owned streams.
    private readonly Dictionary<(int DeviceIndex, int ChannelIndex), int> _asioInputStreams = new();

    // Per-ASIO-device semaphores, keyed by device index.
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _asioDeviceLocks = new();

    // Last (total, max) seen when logging that zones exceed the license cap, so
    // a hot path can log on change instead of every call.
    private (int Total, int Max)? _lastZoneLimitLog;

    public BassAudioEngine(
        ILogger<BassAudioEngine> logger,
        OBMENIA.Core.Domain.Entities.AppSettings settings,
        IZoneDefinitionStore zoneDefinitionStore,
        IEventPublisher eventPublisher)
    {
        this.logger = logger;
        this.settings = settings;
        this.zoneDefinitionStore = zoneDefinitionStore;
        this.eventPublisher = eventPublisher;
        // The throttle is created per engine, so suppression windows never span two engine
        // instances.
        _alertThrottle = CreateAlertThrottle();
        _devices = [];
        _inputDevices = [];
    }

    /// <summary>
    /// Alert coalescing: an unplug raises 10+ notifications in the same millisecond, so each
    /// (device, kind) is published at most once per 10 s. Default-device changes get a tighter
    /// 1 s window.
    /// </summary>
    internal static DeviceAlertThrottle CreateAlertThrottle() => new(10_000, new Dictionary<AudioDeviceAlertKind, long>
    {
        [AudioDeviceAlertKind.DefaultChanged] = 1_000,
    });

    public bool IsInitialized
    {
        // The flag is read under _lock, so readers never see it change halfway through Initialize
        // or Shutdown.
        get { lock (_lock) { return _isInitialized; } }
    }

    public int SampleRate => settings.SampleRate;

    /// <summary>
    /// The DirectSound device name decoded from BASS's own device info as UTF-8; falls back to
    /// the name already known when the info cannot be read.
    /// </summary>
    private static string DirectSoundDeviceName(int device, string ansiFallback)
    {
        // A name that cannot be read as UTF-8 falls back to the name ManagedBass decoded. The two
        // can differ for non-ASCII names, which changes the device key.
        return BassAot.GetDeviceInfo(device, out var info)
            ? DeviceNames.Utf8(info.Name)
            : ansiFallback;
    }

    /// <summary>As DirectSoundDeviceName, for WASAPI.</summary>
    private static string WasapiDeviceName(int device, string ansiFallback)
    {
        return BassAot.WasapiGetDeviceInfo(device, out var info)
            ? DeviceNames.Utf8(info.Name)
            : ansiFallback;
    }

    /// <summary>As DirectSoundDeviceName, for ASIO.</summary>
    private static string AsioDeviceName(int device, string ansiFallback)
    {
        return BassAot.AsioGetDeviceInfo(device, out var info)
            ? DeviceNames.Utf8(info.Name)
            : ansiFallback;
    }

    /// <summary>
    /// The card name of an output endpoint: the text inside the last pair of parentheses
    /// ("Speakers (Live! WDM)" -> "Live! WDM"), or the whole name when there is none.
    /// </summary>
    private static string CardName(string endpointName)
    {
        // The last "(" and the last ")" are used. For example, "Out (A) (B)" gives "B". If there
        // is no "(", or the ")" comes first, the whole name is returned.
        var open = endpointName.LastIndexOf('(');
        var close = endpointName.LastIndexOf(')');
        return open >= 0 && close > open
            ? endpointName[(open + 1)..close].Trim()
            : endpointName;
    }

    /// <summary>
    /// Heuristic for a device name with mangled text (replacement characters or "??").
    /// </summary>
    private static bool LooksMangled(string name) =>
        !string.IsNullOrEmpty(name)
        && (name.Contains('\uFFFD', StringComparison.Ordinal)
            || name.Contains("??", StringComparison.Ordinal));

    /// <summary>
    /// Applies network settings to BASS configuration.
    /// </summary>
    public void ApplyNetworkSettings()
    {
        // This repeats the network settings from InitializeAsync, so a change to settings can be
        // applied without reinitializing.
        Bass.Configure(Configuration.NetTimeOut, settings.NetworkTimeoutMs);
        Bass.Configure(Configuration.NetBufferLength, settings.NetworkBufferMs);
        Bass.Configure(Configuration.NetPreBuffer, settings.NetworkPreBufferPercent);
        Bass.Configure(Configuration.NetPlaylist, settings.NetworkPlaylistMode);

        // The string is freed right after Configure. This relies on BASS copying the user agent
        // during the call.
        var agentPtr = Marshal.StringToHGlobalAnsi(settings.NetworkUserAgent);
        Bass.Configure(Configuration.NetAgent, agentPtr);
        Marshal.FreeHGlobal(agentPtr);

        logger.LogInformation(
            "Network settings applied (Timeout: {Timeout}ms, Buffer: {Buffer}ms, PreBuffer: {PreBuffer}%, Playlist: {Playlist}, Agent: {Agent})",
            settings.NetworkTimeoutMs, settings.NetworkBufferMs, settings.NetworkPreBufferPercent,
            settings.NetworkPlaylistMode, settings.NetworkUserAgent);
    }

    /// <inheritdoc />
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // A repeated call returns without touching devices or notifications. It is logged only
            // as a warning.
            if (_isInitialized)
            {
                logger.LogWarning("Audio engine already initialized");
                return Task.CompletedTask;
            }

            try
            {
                // Verify BASS_FX is loaded
                var fxVersion = BassFx.Version;
                logger.LogInformation("BASS_FX library loaded successfully (Version: {Version})", fxVersion);

                // Set volume curve to linear
                // This ensures BASS uses linear volume scale (0.0 to 1.0)
                // We apply volume curve manually in code via VolumeHelper
                Bass.Configure(Configuration.LogarithmicVolumeCurve, false);
                logger.LogInformation("BASS internal volume curve set to Linear; volume curve applied in code via VolumeHelper");

                // Configure BASS for network streaming with bad network handling
                // BASS_CONFIG_NET_TIMEOUT: Connection timeout in milliseconds
                Bass.Configure(Configuration.NetTimeOut, settings.NetworkTimeoutMs);
                // BASS_CONFIG_NET_BUFFER: Buffer size in milliseconds (prevents choppy playback)
                Bass.Configure(Configuration.NetBufferLength, settings.NetworkBufferMs);
                // BASS_CONFIG_NET_PREBUF percentage
                Bass.Configure(Configuration.NetPreBuffer, settings.NetworkPreBufferPercent);
                // BASS_CONFIG_NET_PLAYLIST mode
                Bass.Configure(Configuration.NetPlaylist, settings.NetworkPlaylistMode);
                // BASS_CONFIG_DEV_NONSTOP: keep devices running when nothing is playing
                Bass.Configure(Configuration.DevNonStop, true);
                // BASS_CONFIG_NET_AGENT (start with valid User-Agent header)
                var agentPtr = Marshal.StringToHGlobalAnsi(settings.NetworkUserAgent);
                Bass.Configure(Configuration.NetAgent, agentPtr);
                Marshal.FreeHGlobal(agentPtr);

                logger.LogInformation(
                    "BASS network streaming configured (Timeout: {Timeout}ms, Buffer: {Buffer}ms, PreBuffer: {PreBuffer}%, Playlist: {Playlist}, Agent: {Agent})",
                    settings.NetworkTimeoutMs,
                    settings.NetworkBufferMs,
                    settings.NetworkPreBufferPercent,
                    settings.NetworkPlaylistMode,
                    settings.NetworkUserAgent);

                // Enumerate audio devices
                RefreshDevicesInternal();

                // Subscribe to WASAPI device add/remove/default-change notifications.
                // Callback fires on a BASS-owned thread; we marshal to a background task to
                // avoid calling into BASS from within the callback (BASS forbids that).
                // Store the delegate as an instance field so the GC does not collect it while
                // BASS still holds the native pointer.
                _wasapiNotifyProc = OnWasapiNotify;
                if (!BassAot.WasapiSetNotify(_wasapiNotifyProc, 0))
                {
                    logger.LogWarning("Failed to register WASAPI device notifications: {Error}", Bass.LastError);
                }

                logger.LogInformation("BASS audio engine initialized. Devices: {Count}", _devices.Count);
                // The flag is set only after everything has succeeded. After an exception, a retry
                // starts over from the beginning.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize audio engine");
                throw;
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_isInitialized)
                return Task.CompletedTask;

            try
            {
                // Detach device notifications before tearing down so BASS does not invoke
                // the callback against a half-freed state.
                BassAot.WasapiSetNotify(null, 0);

                // Free all devices
                FreeAllDevices();

                _isInitialized = false;
                logger.LogInformation("BASS audio engine shut down");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error shutting down audio engine");
                throw;
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<Device>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Audio engine not initialized");

            // A copy is returned so that callers can enumerate it while a refresh changes _devices
            // under the lock.
            return Task.FromResult<IReadOnlyList<Device>>([.. _devices]);
        }
    }

    /// <summary>
    /// See IAudioEngine.GetAvailableOutputEndpointsAsync. Every present output endpoint,
    /// marked enabled when the engine has it open.
    /// </summary>
    public Task<IReadOnlyList<OutputEndpointInfo>> GetAvailableOutputEndpointsAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Audio engine not initialized");

            var present = EnumeratePresentOutputKeys();
            // Open devices are matched by (name, type) against present endpoints. A device the
            // engine skipped, such as an excluded one or a card sibling, is listed as not enabled.
            var openKeys = _devices.Select(d => (d.Name, d.DeviceType)).ToHashSet();

            var result = present
                .Select(k => new OutputEndpointInfo
                {
                    Name = k.Name,
                    DeviceType = k.Type,
                    IsEnabled = openKeys.Contains(k),
                })
                .ToList();

            return Task.FromResult<IReadOnlyList<OutputEndpointInfo>>(result);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Only WASAPI devices report an enabled flag; DirectSound and ASIO devices always answer
    /// false. Wrapped in try/catch so polling never fails over a device that has just gone away.
    /// </remarks>
    public bool IsOutputEndpointEnabled(Guid deviceId)
    {
        Device? device;
        lock (_lock)
        {
            device = _devices.FirstOrDefault(d => d.Id == deviceId);
        }

        // The device is looked up under _lock, but the native query runs outside it, so polling
        // never waits behind a long refresh.
        if (device == null || device.DeviceType != DeviceType.Wasapi)
        {
            return false;
        }

        try
        {
            WasapiDeviceInfo info = BassWasapi.GetDeviceInfo(device.NativeId);
            return info.IsEnabled;
        }
        catch (BassException)
        {
            return false;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Stops the driver, frees it, re-initializes it (a new rate takes), puts the channel layout back
    /// and restarts. A driver that cannot be re-initialized or started is a Failure. Runs under _lock:
    /// nothing else may open or close an ASIO driver while it is stopped.
    /// </remarks>
    public AsioReopenResult ReopenAsioDriver(
        Guid deviceId,
        IReadOnlyList<AsioZoneOutput> outputs,
        IReadOnlySet<int> activeInputChannels)
    {
        lock (_lock)
        {
            var device = _devices.FirstOrDefault(d => d.Id == deviceId && d.DeviceType == DeviceType.Asio);
            if (device == null)
            {
                return AsioReopenResult.Failure;
            }

            int index = device.NativeId;
            try
            {
                // Volumes do not survive Free -> Init, so they are saved first.
                var savedVolumes = new Dictionary<int, double>();
                try
                {
                    BassAsio.CurrentDevice = index;
                    foreach (int channel in outputs.SelectMany(o => o.Channels).Distinct())
                    {
                        double v = BassAsio.ChannelGetVolume(false, channel);
                        if (v >= 0)
                        {
                            savedVolumes[channel] = v;
                        }
                    }

                    // Stop and free the driver.
                    BassAsio.Stop();
                    BassAsio.Free();
                }
                catch (BassException)
                {
                    // Already not open; the Init below decides what that means for the device.
                }

                // BASS_ASIO_THREAD first, then once without it for a driver that refuses —
                // the same two attempts the initial open makes.
                if (!BassAsio.Init(index, AsioInitFlags.Thread) && !BassAsio.Init(index, AsioInitFlags.None))
                {
                    logger.LogWarning(
                        "ASIO re-open: Init of {Device} failed: {Error}",
                        device.Name,
                        BassAsio.LastError);
                    return AsioReopenResult.Failure;
                }

                BassAsio.CurrentDevice = index;

                // Free dropped the notification callback; put it back (the delegate field keeps it alive).
                _asioNotifyProc ??= OnAsioNotify;
                if (!BassAot.AsioSetNotify(_asioNotifyProc, index))
                {
                    logger.LogWarning(
                        "ASIO re-open: failed to re-register notifications for {Device}: {Error}",
                        device.Name,
                        BassAsio.LastError);
                }

                // BassAsio.Rate reads whatever rate the driver now runs at. This engine never sets
                // it, so a change made at the driver shows up only here.
                int rate = (int)BassAsio.Rate;
                bool rateChanged = rate != device.SampleRate;
                if (rateChanged)
                {
                    logger.LogWarning(
                        "ASIO re-open: {Device} now runs at {Rate} Hz (OBMENIA opened it at {Original} Hz); playing with sample-rate conversion",
                        device.Name,
                        rate,
                        device.SampleRate);
                }

                // Input channels are enabled again before Start and stay paused until the
                // active ones are resumed below.
                foreach (var kvp in _asioInputStreams.Where(kvp => kvp.Key.DeviceIndex == index))
                {
                    (int _, int channel) = kvp.Key;
                    if (!BassAsio.ChannelEnableBass(true, channel, kvp.Value, false))
                    {
                        logger.LogWarning(
                            "ASIO re-open: failed to enable input channel {Channel} on {Device}: {Error}",
                            channel, device.Name, BassAsio.LastError);
                    }

                    BassAsio.ChannelPause(true, channel);
                }

                // Output channels: each zone's mixer is attached again.
                foreach (AsioZoneOutput output in outputs)
                {
                    if (!BassAsio.ChannelEnableBass(false, output.ChannelIndex, output.MixerHandle, output.IsStereo))
                    {
                        logger.LogWarning(
                            "ASIO re-open: failed to enable output channel {Channel} on {Device}: {Error}",
                            output.ChannelIndex,
                            device.Name,
                            BassAsio.LastError);
                    }
                }

                // Volumes are restored only after the channels are enabled again, because volume
                // applies to enabled channels.
                foreach ((int channel, double volume) in savedVolumes)
                {
                    if (!BassAsio.ChannelSetVolume(false, channel, volume))
                    {
                        logger.LogWarning(
                            "ASIO re-open: failed to restore volume of channel {Channel} on {Device}: {Error}",
                            channel,
                            device.Name,
                            BassAsio.LastError);
                    }
                }

                // Resume the active capture channels: their push streams restart from position 0
                // and the channels are unpaused.
                foreach (int channel in activeInputChannels)
                {
                    if (_asioInputStreams.TryGetValue((index, channel), out int pushStream))
                    {
                        // Each push stream is rewound to 0 so that buffered audio from before the
                        // reopen is not played after it.
                        Bass.ChannelSetPosition(pushStream, 0);
                        if (!BassAsio.ChannelReset(true, channel, AsioChannelResetFlags.Pause))
                        {
                            logger.LogWarning(
                                "ASIO re-open: failed to unpause input channel {Channel} on {Device}: {Error}",
                                channel, device.Name, BassAsio.LastError);
                        }
                    }
                }

                // Start comes last, after every channel is set up. A notification registration
                // that fails does not block it.
                if (!BassAsio.Start(0))
                {
                    logger.LogWarning(
                        "ASIO re-open: Start of {Device} failed: {Error}",
                        device.Name,
                        BassAsio.LastError);
                    return AsioReopenResult.Failure;
                }

                logger.LogInformation(
                    "ASIO re-open: {Device} running again at {Rate} Hz ({Outputs} output(s), {Inputs} active input(s))",
                    device.Name,
                    rate,
                    outputs.Count,
                    activeInputChannels.Count);
                // NewRate tells the caller that mixers opened at the old rate now go through rate
                // conversion.
                return rateChanged ? AsioReopenResult.NewRate : AsioReopenResult.Reopened;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "ASIO re-open of {Device} threw", device.Name);
                return AsioReopenResult.Failure;
            }
        }
    }

    /// <inheritdoc />
    public async Task<DeviceRefreshResult> RefreshDevicesAsync(CancellationToken cancellationToken = default)
    {
        var result = new DeviceRefreshResult();

        lock (_lock)
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Audio engine not initialized");
            }

            // The caller's token is not checked while the lock is held. Cancellation only takes
            // effect in the rebuild loop.
            RefreshDevicesIncremental(result);
        }

        // Invoke callback outside of _lock to avoid deadlock: the callback may re-enter the engine.
        // Added and removed output devices are rebuilt.
        var rebuild = _deviceRebuildCallback;
        if (rebuild != null)
        {
            // Added devices are rebuilt before removed ones. Rebuilds are awaited one at a time,
            // so a failing rebuild stops the rest and propagates.
            foreach (var deviceId in result.AddedOutputDeviceIds)
            {
                await rebuild(deviceId, cancellationToken).ConfigureAwait(false);
            }

            foreach (var deviceId in result.RemovedOutputDeviceIds)
            {
                await rebuild(deviceId, cancellationToken).ConfigureAwait(false);
            }
        }
        else if (result.AddedOutputDeviceIds.Count > 0 || result.RemovedOutputDeviceIds.Count > 0)
        {
            logger.LogWarning("RefreshDevicesAsync: device rebuild callback not set; devices changed but mixers not rebuilt");
        }

        return result;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<InputDevice>> GetInputDevicesAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Audio engine not initialized");

            return Task.FromResult<IReadOnlyList<InputDevice>>([.. _inputDevices]);
        }
    }

    /// <inheritdoc />
    public Task RefreshInputDevicesAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Audio engine not initialized");

            // Refresh input devices internally
            RefreshInputDevicesInternal();
            return Task.CompletedTask;
        }
    }

    /// <inheritdoc />
    /// <summary>
    /// Returns the BASS stream handle for a specific ASIO input channel created (pre-enabled and paused)
    /// during device enumeration, or 0 if none exists.
    /// </summary>
    public int GetAsioInputStreamHandle(int deviceIndex, int channelIndex)
    {
        lock (_lock)
        {
            return _asioInputStreams.TryGetValue((deviceIndex, channelIndex), out int handle) ? handle : 0;
        }
    }

    /// <inheritdoc />
    /// <summary>
    /// Sets the callback to invoke when a device needs its mixers rebuilt.
    /// This callback is invoked by RefreshDevicesAsync and RealizeZonesAsync.
    /// </summary>
    public void SetDeviceRebuildCallback(Func<Guid, CancellationToken, Task> callback)
    {
        _deviceRebuildCallback = callback;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Non-positive means unlimited.
    /// </remarks>
    public void SetZoneLimit(Func<int> maxZones)
    {
        ArgumentNullException.ThrowIfNull(maxZones);
        _maxZones = maxZones;
    }

    // ------------------------------------------------------------------- zones

    /// <summary>
    /// The zone definitions to place, in store order, clipped to the licensed maximum.
    /// </summary>
    private IReadOnlyList<ZoneDefinition> GetDefinitionsSnapshot()
    {
        // This blocks on the store from inside _lock. The store must not need this engine or this
        // lock to complete, or the call deadlocks.
        var all = zoneDefinitionStore.GetAllAsync().GetAwaiter().GetResult();
        var max = _maxZones();
        // A limit of zero or less means unlimited. Otherwise the first max definitions in store
        // order are kept. For example, with 5 definitions and max 3, the last 2 are blocked.
        if (max <= 0 || all.Count <= max)
        {
            return all;
        }

        LogZoneLimitTruncationOnce(all, max);
        return all.Take(max).ToList();
    }

    private void LogZoneLimitTruncationOnce(IReadOnlyList<ZoneDefinition> all, int maxZones)
    {
        // A warning is logged only when the (total, max) pair changes. This path runs for every
        // device on every refresh.
        if (_lastZoneLimitLog is { } seen && seen.Total == all.Count && seen.Max == maxZones)
        {
            return;
        }

        _lastZoneLimitLog = (all.Count, maxZones);
        var blocked = all.Skip(maxZones).Select(d => d.Name);
        logger.LogWarning(
            "License allows {Max} zone(s) but {Total} are configured; the following zones are kept in the configuration but will not be started: {Blocked}. Upgrade your license to enable them.",
            maxZones, all.Count, string.Join(", ", blocked));
    }

    /// <inheritdoc />
    public IReadOnlyList<Zone> GetOfflineZones()
    {
        lock (_lock)
        {
            var presentDeviceNames = _devices.Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
            var offline = new List<Zone>();
            foreach (var definition in GetDefinitionsSnapshot())
            {
                if (definition.Kind == ZoneKind.Stream)
                {
                    continue;
                }

                // Zones are matched only by device name. A definition whose device is present but
                // whose channel is out of range is neither placed nor listed as offline.
                if (!presentDeviceNames.Contains(definition.DeviceKey))
                {
                    // Guid.Empty stands for "no device" in offline zones.
                    offline.Add(definition.ToZone(Guid.Empty, isAssigned: false));
                }
            }

            return offline;
        }
    }

    /// <inheritdoc />
    public async Task RealizeZonesAsync(CancellationToken cancellationToken = default)
    {
        List<Guid> changedDeviceIds;
        lock (_lock)
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Audio engine not initialized");
            }

            changedDeviceIds = [];

            foreach (var device in _devices)
            {
                // Zone lists are compared as (Id, ChannelIndex, IsStereo) tuples sorted by Id, so
                // a change in store order alone does not trigger a rebuild.
                var before = device.Zones.Select(z => (z.Id, z.ChannelIndex, z.IsStereo)).OrderBy(t => t.Id).ToList();
                device.Zones.Clear();
                PopulateZones(device, device.DeviceNumber);
                var after = device.Zones.Select(z => (z.Id, z.ChannelIndex, z.IsStereo)).OrderBy(t => t.Id).ToList();

                // A device whose zone set is unchanged keeps its mixer.
                if (!before.SequenceEqual(after))
                {
                    changedDeviceIds.Add(device.Id);
                }
            }

            // DirectSound endpoints without zones that share a card with a zoned endpoint
            // are excluded from future initialization.
            var usedCards = _devices
                .Where(d => d.DeviceType == DeviceType.DirectSound && d.Zones.Count > 0)
                .Select(d => CardName(d.Name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var redundant in _devices.Where(d =>
                d.DeviceType == DeviceType.DirectSound &&
                d.Zones.Count == 0 &&
                usedCards.Contains(CardName(d.Name))).ToList())
            {
                // Persist the exclusion so a restart keeps it; re-toggling it off in
                // Settings restores the endpoint.
                if (!settings.ExcludedOutputDevices.Any(e => string.Equals(e, redundant.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    settings.ExcludedOutputDevices.Add(redundant.Name);

                    logger.LogWarning(
                        "Auto-excluding output endpoint '{Name}': it shares card '{Card}' with a zoned endpoint and collapses it to stereo; it will be skipped from the next device initialization (restart to apply)",
                        redundant.Name,
                        CardName(redundant.Name));
                }
            }
        }

        // Outside _lock (mixer-rebuild callbacks re-enter the engine), only the devices whose
        // placed zone set changed.
        var rebuild = _deviceRebuildCallback;
        if (rebuild != null)
        {
            foreach (var deviceId in changedDeviceIds)
            {
                await rebuild(deviceId, cancellationToken).ConfigureAwait(false);
            }
        }
        else if (changedDeviceIds.Count > 0)
        {
            logger.LogWarning("RealizeZonesAsync: device rebuild callback not set; zones recomputed but mixers not rebuilt");
        }
    }

    private void RefreshDevicesInternal()
    {
        // Remember existing devices by their identity so that device IDs are preserved even if the
        // device enumeration order or indexes change.
        var existingByIdentity = _devices.ToDictionary(d => (d.Name, d.DeviceType), d => d);

        // Release native device handles before re-enumerating.
        FreeNativeDeviceHandles();

        _devices.Clear();
        _deviceCounter = 0;

        // Initialize BASS "No Sound" device for file-only processing.
        // This ensures we can decode/process files even if no audio output is configured or functional.
        if (!Bass.Init(0, SampleRate, DeviceInitFlags.Default))
        {
            logger.LogWarning("[AUDIO] Failed to initialize BASS No Sound device: {Error}", Bass.LastError);
        }
        else
        {
            logger.LogInformation("BASS No Sound device initialized successfully");
        }

        // Decoder add-ons (bassopus, bassflac, bass_aac, …) load after the device init.
        LoadDecoderPlugins();

        logger.LogInformation("RefreshDevicesInternal: DefaultOutputType='{Type}'", settings.DefaultOutputType);

        // Initialize output devices first.
        if (settings.DefaultOutputType == "WASAPI")
        {
            logger.LogInformation(">>> BRANCH: Initializing WASAPI output devices");
            InitializeWasapiOutputDevices(existingByIdentity);
        }
        else
        {
            logger.LogInformation(">>> BRANCH: Initializing DirectSound output devices");
            InitializeDirectSoundDevices(existingByIdentity);
        }

        // ASIO is always scanned.
        logger.LogInformation("Initializing ASIO output devices");
        InitializeAsioDevices(existingByIdentity);

        // Any leftover device mappings are considered removed.
        foreach (var removed in existingByIdentity.Values)
        {
            logger.LogInformation(
                "Device removed: {Name} ({Type}): {Id} with {ZoneCount} zones",
                removed.Name,
                removed.DeviceType,
                removed.Id,
                removed.Zones.Count);
        }

        // Initialize input devices
        RefreshInputDevicesInternal();

        // A renamed device silently detaches every zone keyed to its old name.
        // The store stays read-only — the user re-points the zone.
        WarnAboutMangledZoneKeys();

        logger.LogInformation(
            "Device refresh complete. Active devices: {Count}, Input devices: {InputCount}",
            _devices.Count,
            _inputDevices.Count);
    }

    /// <summary>
    /// Picks up devices plugged in since the last enumeration without touching anything that
    /// is still present, so running zones are not stopped.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>tracked but no longer present -> freed and dropped; its device and zone ids are
    ///       reported as removed;</item>
    /// <item>present and already tracked -> left untouched;</item>
    /// <item>present and not tracked -> initialized fresh and reported as added.</item>
    /// </list>
    /// Inputs are refreshed afterwards.
    /// </remarks>
    private void RefreshDevicesIncremental(DeviceRefreshResult result)
    {
        // Tracked output devices whose endpoint BASS no longer reports, keyed by (name, type).
        var presentOutputKeys = EnumeratePresentOutputKeys();
        // Removed devices are found by decoded (name, type), so an index shift alone never counts
        // as a removal. Removal is taken from the list before the initializers run, so a re-added
        // device gets a fresh handle.
        foreach (var device in _devices.Where(d => !presentOutputKeys.Contains((d.Name, d.DeviceType))).ToList())
        {
            logger.LogInformation(
                "Device removed: {Name} ({Type}): {Id} with {ZoneCount} zones",
                device.Name,
                device.DeviceType,
                device.Id,
                device.Zones.Count);
            FreeDeviceHandle(device);
            _devices.Remove(device);
            result.RemovedOutputDeviceIds.Add(device.Id);
            // The zone IDs are read before the device is dropped. This is the only record of which
            // placed zones went with it.
            result.RemovedZoneIds.AddRange(device.Zones.Select(z => z.Id));
        }

        // The initializers remove matched entries from this map. Nothing reads it afterwards in
        // the incremental path.
        var existingByIdentity = _devices.ToDictionary(d => (d.Name, d.DeviceType), d => d);
        logger.LogInformation("RefreshDevicesIncremental: DefaultOutputType='{Type}'", settings.DefaultOutputType);

        // The initializers skip entries that are already tracked (DeviceAlreadyPresent).
        if (settings.DefaultOutputType == "WASAPI")
        {
            InitializeWasapiOutputDevices(existingByIdentity, result.AddedOutputDeviceIds);
        }
        else
        {
            InitializeDirectSoundDevices(existingByIdentity, result.AddedOutputDeviceIds);
        }

        InitializeAsioDevices(existingByIdentity, result.AddedOutputDeviceIds);

        // Reselect the BASS No Sound device before re-enumerating inputs.
        Bass.CurrentDevice = 0;
        RefreshInputDevicesIncremental(result);

        // Zone keys can move between refreshes (a renamed device silently
        // detaches every mapping keyed to its old name).
        WarnAboutMangledZoneKeys();

        logger.LogInformation(
            "Incremental device refresh complete. Outputs +{Added}/-{Removed} (active {Count}); inputs +{InAdded}/-{InRemoved} (tracked {InCount})",
            result.AddedOutputDeviceIds.Count,
            result.RemovedOutputDeviceIds.Count,
            _devices.Count,
            result.AddedInputDeviceIds.Count,
            result.RemovedInputDeviceIds.Count,
            _inputDevices.Count);
    }

    /// <summary>
    /// (displayed name, type) of every output BASS currently reports, on the family the engine
    /// uses plus ASIO. Names come through the same decode as enumeration.
    /// </summary>
    private HashSet<(string Name, DeviceType Type)> EnumeratePresentOutputKeys()
    {
        var present = new HashSet<(string Name, DeviceType Type)>();

        if (settings.DefaultOutputType == "WASAPI")
        {
            for (var i = 0; i < BassWasapi.DeviceCount; i++)
            {
                var info = BassWasapi.GetDeviceInfo(i);
                if (!info.IsEnabled || info.IsInput || info.IsLoopback)
                {
                    continue;
                }

                var name = WasapiDeviceName(i, info.Name);
                // The filters here must match InitializeWasapiOutputDevices exactly: a substring
                // "Default" for WASAPI and an exact match for DirectSound. Otherwise present
                // devices look removed, or removed devices look present.
                if (!name.Contains("Default", StringComparison.OrdinalIgnoreCase))
                {
                    present.Add((name, DeviceType.Wasapi));
                }
            }
        }
        else
        {
            // Enumeration starts at 1 to leave out device 0, the "No Sound" device.
            for (var i = 1; i < Bass.DeviceCount; i++)
            {
                var info = Bass.GetDeviceInfo(i);
                if (!info.IsEnabled)
                {
                    continue;
                }

                var name = DirectSoundDeviceName(i, info.Name);
                if (!string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                {
                    present.Add((name, DeviceType.DirectSound));
                }
            }
        }

        // Probing stops at the first index that has a blank name or throws, up to 100, in the same
        // way InitializeAsioDevices counts drivers.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                string? name;
                var info = BassAsio.GetDeviceInfo(i);
                if (string.IsNullOrEmpty(info.Name))
                {
                    break;
                }

                name = AsioDeviceName(i, info.Name);
                if (!string.IsNullOrEmpty(name) && !string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                {
                    present.Add((name, DeviceType.Asio));
                }
            }
            catch
            {
                break;
            }
        }

        return present;
    }

    /// <summary>
    /// Warns about zone keys that look mangled and match no present device: no such zone can
    /// be placed until it is re-pointed.
    /// </summary>
    private void WarnAboutMangledZoneKeys()
    {
        var presentNames = _devices.Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var definition in GetDefinitionsSnapshot())
        {
            // Only keys that match no present device and also look mangled are reported. A key
            // that is merely absent is reported only by GetOfflineZones.
            if (!presentNames.Contains(definition.DeviceKey) && LooksMangled(definition.DeviceKey))
            {
                logger.LogWarning(
                    "Zone '{Zone}' targets device '{Key}', whose name appears to be from before the device-name encoding fix and matches no current device. Re-point this zone to the correct device (the name now displays correctly) or re-create it.",
                    definition.Name, definition.DeviceKey);
            }
        }
    }

    /// <summary>
    /// Releases a single device's BASS handle, selecting the device first.
    /// </summary>
    private void FreeDeviceHandle(Device device)
    {
        try
        {
            switch (device.DeviceType)
            {
                case DeviceType.DirectSound:
                    // BASS, WASAPI and ASIO each have their own "current device", so the one that
                    // matches the device type is selected before calling Free.
                    Bass.CurrentDevice = device.NativeId;
                    Bass.Free();
                    break;
                case DeviceType.Wasapi:
                    BassWasapi.CurrentDevice = device.NativeId;
                    BassWasapi.Free();
                    break;
                case DeviceType.Asio:
                    BassAsio.CurrentDevice = device.NativeId;
                    BassAsio.Free();
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error freeing device {Name}", device.Name);
        }
    }

    /// <summary>
    /// Loads every BASS decoder add-on dll sitting next to the executable (bassopus,
    /// bassflac, bass_aac, …), skipping the core, encoder, mixer, WASAPI, ASIO and FX libraries.
    /// </summary>
    private void LoadDecoderPlugins()
    {
        try
        {
            var directory = AppContext.BaseDirectory;
            var plugins = Directory.EnumerateFiles(directory, "bass*.dll")
                .Where(f =>
                {
                    var name = Path.GetFileNameWithoutExtension(f);

                    // Not add-on decoders: the core itself, the encoder, the mixer, the
                    // WASAPI/ASIO libraries and the FX library.
                    return !name.Equals("bass", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("bassenc", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("bassmix", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("basswasapi", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("bassasio", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("bass_fx", StringComparison.OrdinalIgnoreCase);
                })
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // BASS_UNICODE: the plugin path is passed as a UTF-16 string.
            const uint UnicodeFlag = 0x80000000U;

            var loaded = new List<string>();
            foreach (var plugin in plugins)
            {
                // A return of 0 counts as not loaded. This includes plugins that are already
                // loaded on a repeated refresh, which is why it is logged only at debug level.
                if (BassAot.PluginLoad(plugin, UnicodeFlag) != 0)
                {
                    loaded.Add(Path.GetFileNameWithoutExtension(plugin));
                }
                else
                {
                    // "Already loaded" and "no such file" land here too.
                    logger.LogDebug("Decoder plugin '{Plugin}' not loaded: {Error}", Path.GetFileName(plugin), Bass.LastError);
                }
            }

            if (loaded.Count > 0)
            {
                logger.LogInformation("Loaded {Count} BASS decoder plugin(s): {Plugins}", loaded.Count, string.Join(", ", loaded));
            }
            else
            {
                logger.LogWarning("No BASS decoder plugins were loaded — formats such as Opus, FLAC and AAC may not open from URLs");
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to enumerate BASS decoder plugins");
        }
    }

    private void FreeNativeDeviceHandles()
    {
        // Each FreeDeviceHandle call selects the device before Free. Without that, each BASS
        // family would free whichever device happened to be current.
        foreach (var device in _devices)
        {
            FreeDeviceHandle(device);
        }

        // "No Sound" device (device 0) release
        try
        {
            // Device 0 is freed only if it is initialized. Freeing it again would fail and log a
            // warning on every refresh.
            var info = Bass.GetDeviceInfo(0);
            if (info.IsInitialized)
            {
                Bass.CurrentDevice = 0;
                Bass.Free();
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to free BASS No Sound device: {Error}", Bass.LastError);
        }
    }

    private void FreeAllDevices()
    {
        FreeNativeDeviceHandles();
        _devices.Clear();
    }

    private void PopulateZones(Device device, int deviceNumber)
    {
        // Zones are placed from the user's zone definitions, not auto-assigned: only
        // definitions keyed to this device's name are placed on it.
        foreach (var definition in GetDefinitionsSnapshot())
        {
            // The device key must equal the decoded device name exactly, including case. Any
            // rename detaches the zone.
            if (!string.Equals(definition.DeviceKey, device.Name, StringComparison.Ordinal))
            {
                continue;
            }

            // Channel offsets are relative to the device, so they are validated against the channel
            // count the endpoint actually opened with.
            if (definition.ChannelIndex < 0 || definition.ChannelIndex >= device.ChannelCount)
            {
                logger.LogWarning(
                    "Zone definition '{Name}' ({Id}) channel {Channel} is out of range for device {Device} ({Count} channels); skipping",
                    definition.Name,
                    definition.Id,
                    definition.ChannelIndex,
                    device.Name,
                    device.ChannelCount);
                continue;
            }

            // A stereo zone also uses ChannelIndex+1. On an 8-channel device its highest valid
            // start is 6, so channels 6 and 7 are used.
            if (definition.IsStereo && definition.ChannelIndex + 1 >= device.ChannelCount)
            {
                logger.LogWarning(
                    "Stereo zone definition '{Name}' ({Id}) needs channels {Ch}+{Ch1} but device {Device} only has {Count}; skipping",
                    definition.Name,
                    definition.Id,
                    definition.ChannelIndex,
                    definition.ChannelIndex + 1,
                    device.Name,
                    device.ChannelCount);
                continue;
            }

            // GetDefinitionsSnapshot has already applied the license limit, so blocked zones never
            // reach this point.
            device.Zones.Add(definition.ToZone(device.Id, isAssigned: true));
        }
    }

    /// <summary>
    /// Initializes DirectSound output devices.
    /// </summary>
    /// <param name="existingByIdentity">Existing devices keyed by (name, type) for reusing IDs.</param>
    /// <param name="addedDeviceIds">Optional sink for the Id of every device freshly initialized by this pass.</param>
    private void InitializeDirectSoundDevices(Dictionary<(string Name, DeviceType Type), Device> existingByIdentity, List<Guid>? addedDeviceIds = null)
    {
        // Index 0 is the "No Sound" device, so enumeration starts at 1.
        for (int i = 1; i < Bass.DeviceCount; i++)
        {
            DeviceInfo deviceInfo = Bass.GetDeviceInfo(i);
            if (!deviceInfo.IsEnabled)
            {
                continue;
            }

            var name = DirectSoundDeviceName(i, deviceInfo.Name);
            if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // If a device with the same name is enumerated again (dup) skip it; BASS guarantees distinct indexes.
            if (DeviceAlreadyPresent(name, DeviceType.DirectSound))
            {
                continue;
            }

            // User-configured exclusion and sibling endpoints of a zoned card are skipped.
            if (ShouldSkipOutputEndpoint(name))
            {
                continue;
            }

            // Latency measurement is requested at init so that bassInfo.Latency and
            // MinBufferLength carry values for the Device record.
            if (Bass.Init(i, SampleRate, DeviceInitFlags.Latency | DeviceInitFlags.DirectSound))
            {
                try
                {
                    // Debug: log speaker count and DirectSound version for diagnostics
                    Bass.GetInfo(out BassInfo bassInfo);
                    logger.LogInformation(
                        "DirectSound device '{Name}': BASS detected {Speakers} speaker(s), DS v{DSVer} (need >= 6 for discrete 5.1)",
                        name,
                        bassInfo.SpeakerCount,
                        bassInfo.DSVersion);

                    int deviceNumber = ++_deviceCounter;

                    // Reuse ID if exists; otherwise create new deterministic GUID
                    var identity = (name, DeviceType.DirectSound);
                    var deviceId = GuidHelper.Create($"{name}|{DeviceType.DirectSound}");

                    if (existingByIdentity.TryGetValue(identity, out var existing))
                    {
                        deviceId = existing.Id;
                        existingByIdentity.Remove(identity);
                        logger.LogInformation("Reusing existing device ID for {Name}: {Id}", name, deviceId);
                    }

                    var device = new Device(
                        id: deviceId,
                        name: name,
                        nativeId: i,
                        speakers: bassInfo.SpeakerCount,
                        sampleRate: SampleRate)
                    {
                        DeviceNumber = deviceNumber,
                        IsDefault = deviceInfo.IsDefault,
                        IsInitialized = true,
                        IsEnabled = deviceInfo.IsEnabled,
                        IsLoopback = deviceInfo.IsLoopback,
                        DefaultSampleRate = bassInfo.SampleRate,
                        MinBufferLength = bassInfo.MinBufferLength,
                        Latency = bassInfo.Latency,
                        DSVersion = bassInfo.DSVersion,
                        EAXEnabled = bassInfo.EAXEnabled,
                        IsCertified = bassInfo.IsCertified,
                        SupportsDirectSound = bassInfo.SupportsDirectSound,
                        DeviceType = DeviceType.DirectSound,
                    };

                    // Zones are populated from user mappings
                    PopulateZones(device, deviceNumber);

                    _devices.Add(device);
                    addedDeviceIds?.Add(device.Id);
                }
                catch
                {
                    // Bass.Free releases the device that Init just made current, so a failed setup
                    // does not leave a DirectSound handle open.
                    Bass.Free();
                    throw;
                }
            }
            else
            {
                logger.LogWarning(
                    "[AUDIO] Failed to initialize BASS device {Name} ({Id}): {Error}",
                    name,
                    i,
                    Bass.LastError);
            }
        }
    }

    /// <summary>
    /// Whether an output with this exact name and type is already tracked (skips duplicates).
    /// </summary>
    private bool DeviceAlreadyPresent(string name, DeviceType type)
    {
        return _devices.Any(d => d.DeviceType == type && string.Equals(d.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// True when the user excluded an output endpoint via ExcludedOutputDevices.
    /// </summary>
    private bool IsExcludedOutputDevice(string name)
    {
        return settings.ExcludedOutputDevices.Any(e => string.Equals(e, name, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Unified WASAPI device-state callback; dispatches to per-family publisher.
    /// Fires on a BASS-owned thread; marshals off via Task.Run so we do not call into
    /// BASS from inside the callback.
    /// </summary>
    private void OnWasapiNotify(int notify, int device, nint user)
    {
        if (DeviceNotificationMapper.FromWasapi(notify) is { } kind)
        {
            // The alert runs on the thread pool and is not awaited. Its own try/catch keeps
            // failures from going unobserved.
            _ = Task.Run(() => PublishWasapiAlertAsync(kind, device));
        }
    }

    private void OnAsioNotify(int notify, nint user)
    {
        if (DeviceNotificationMapper.FromAsio(notify) is { } kind)
        {
            // user contains the ASIO device index (set at registration time).
            _ = Task.Run(() => PublishAsioAlertAsync(kind, (int)user));
        }
    }

    private async Task PublishWasapiAlertAsync(AudioDeviceAlertKind kind, int nativeId)
    {
        try
        {
            // The callback passes a device index; its name is resolved through the same decode
            // as enumeration. An index we cannot resolve yields an empty name.
            var name = WasapiDeviceName(nativeId, string.Empty);

            // Only alert for a device this engine actually opened.
            Device? device;
            lock (_lock)
            {
                // A WASAPI notification can belong to a DirectSound device too, because both
                // families name the same Windows endpoints. The match is by decoded name, so the
                // index in the callback is never compared with NativeId.
                device = _devices.FirstOrDefault(d =>
                    d.DeviceType is DeviceType.Wasapi or DeviceType.DirectSound &&
                    string.Equals(d.Name, name, StringComparison.Ordinal));
            }

            // An empty name, which means the index could not be resolved, or the name of an
            // endpoint the engine never opened, matches nothing. Such notifications are dropped.
            if (device is null)
            {
                logger.LogDebug("WASAPI notification {Kind} for unused endpoint '{Name}' (id={Id}) ignored", kind, name, nativeId);
                return;
            }

            await PublishAlertAsync(device.Name, device.DeviceType, kind).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to handle WASAPI notification {Kind} for device {Id}", kind, nativeId);
        }
    }

    private async Task PublishAsioAlertAsync(AudioDeviceAlertKind kind, int nativeId)
    {
        try
        {
            string? name;
            lock (_lock)
            {
                // ASIO devices are matched by native index. This is the value that was passed as
                // the user parameter to AsioSetNotify.
                name = _devices.FirstOrDefault(d => d.DeviceType == DeviceType.Asio && d.NativeId == nativeId)?.Name;
            }
            if (name == null)
            {
                return;
            }

            await PublishAlertAsync(name, DeviceType.Asio, kind).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to handle ASIO notification {Kind} for device {Id}", kind, nativeId);
        }
    }

    /// <summary>
    /// Publishes an audio device alert unless the throttle suppresses it as part of a burst:
    /// BASS emits several notifications for one real event, and publishing every callback
    /// would cause several mixer rebuilds.
    /// </summary>
    private async Task PublishAlertAsync(string name, DeviceType type, AudioDeviceAlertKind kind)
    {
        // The throttle is keyed by name and kind only, not by device type. A WASAPI and an ASIO
        // device with the same name share one window.
        if (!_alertThrottle.ShouldPublish(name, kind, Environment.TickCount64))
        {
            return;
        }

        if (kind == AudioDeviceAlertKind.Ok)
        {
            logger.LogInformation("Audio device alert: {Kind} on {Type} device '{Name}'", kind, type, name);
        }
        else
        {
            logger.LogWarning("Audio device alert: {Kind} on {Type} device '{Name}'", kind, type, name);
        }

        await eventPublisher.PublishAsync(new AudioDeviceAlertEvent
        {
            DeviceName = name,
            DeviceType = type,
            Kind = kind,
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the endpoint must not be initialized: the user excluded it, or it carries no
    /// zone while another endpoint of the same card does.
    /// </summary>
    private bool ShouldSkipOutputEndpoint(string name)
    {
        if (IsExcludedOutputDevice(name))
        {
            logger.LogInformation("Skipping output endpoint '{Name}' (excluded via ExcludedOutputDevices setting)", name);
            return true;
        }

        var definitions = GetDefinitionsSnapshot();
        // An endpoint with a zone keyed to its exact name is always opened, even when a sibling on
        // the same card is zoned as well.
        if (definitions.Any(d => string.Equals(d.DeviceKey, name, StringComparison.Ordinal)))
        {
            return false;
        }

        var card = CardName(name);
        // An endpoint with no zone of its own is skipped if any zone definition targets another
        // endpoint whose card name matches. For example, "SPDIF-Out (Live! WDM)" is skipped when a
        // zone uses "Speakers (Live! WDM)".
        if (definitions.Any(d => !string.Equals(d.DeviceKey, name, StringComparison.Ordinal)
            && string.Equals(CardName(d.DeviceKey), card, StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogInformation(
                "Skipping output endpoint '{Name}': a sibling endpoint of the same card '{Card}' is used for zones; initializing it would collapse the card to stereo (e.g. SB Live SPDIF-Out vs Speaker)",
                name,
                card);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Initializes WASAPI output devices.
    /// </summary>
    /// <param name="existingByIdentity">Existing devices keyed by (name, type) for reusing IDs.</param>
    /// <param name="addedDeviceIds">Optional sink for the Id of every device freshly initialized by this pass.</param>
    private void InitializeWasapiOutputDevices(Dictionary<(string Name, DeviceType Type), Device> existingByIdentity, List<Guid>? addedDeviceIds = null)
    {
        for (int i = 0; i < BassWasapi.DeviceCount; i++)
        {
            WasapiDeviceInfo deviceInfo = BassWasapi.GetDeviceInfo(i);
            if (!deviceInfo.IsEnabled || deviceInfo.IsInput || deviceInfo.IsLoopback)
            {
                continue;
            }

            var name = WasapiDeviceName(i, deviceInfo.Name);
            // Any name containing "Default" is dropped. This is a substring match, unlike the
            // exact match the DirectSound path uses, and it must stay consistent with
            // EnumeratePresentOutputKeys.
            if (name.Contains("Default", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Skip identical entries that were already initialized (happens when BASS reports duplicates).
            if (DeviceAlreadyPresent(name, DeviceType.Wasapi))
            {
                continue;
            }

            // Endpoint twins: choose one output device name deterministically before device IDs or zones are generated.
            if (ShouldSkipOutputEndpoint(name))
            {
                continue;
            }

            // The driver is opened in shared mode at the engine rate. The Device records
            // info.Frequency, which is the rate the endpoint actually runs at.
            if (BassWasapi.Init(i, SampleRate, 0, WasapiInitFlags.Shared, 0f, 0f, null, nint.Zero))
            {
                try
                {
                    // Get WASAPI-specific information
                    BassWasapi.GetInfo(out WasapiInfo info);

                    // The device number is taken only after a successful Init, so numbers stay
                    // consecutive across the devices actually opened.
                    int deviceNumber = ++_deviceCounter;

                    // Reuse ID if exists; otherwise create new deterministic GUID
                    var identity = (name, DeviceType.Wasapi);
                    // The GUID is deterministic in name and type. Reusing existing.Id keeps an ID
                    // only for a device that the same refresh pass already tracked.
                    var deviceId = GuidHelper.Create($"{name}|{DeviceType.Wasapi}");

                    if (existingByIdentity.TryGetValue(identity, out var existing))
                    {
                        deviceId = existing.Id;
                        existingByIdentity.Remove(identity);
                        logger.LogInformation("Reusing existing device ID for {Name}: {Id}", name, deviceId);
                    }

                    // Create device with WASAPI-specific properties
                    var device = new Device(
                        id: deviceId,
                        name: name,
                        nativeId: i,
                        speakers: info.Channels,
                        sampleRate: info.Frequency)
                    {
                        DeviceNumber = deviceNumber,
                        IsDefault = deviceInfo.IsDefault,
                        IsInitialized = true,
                        IsEnabled = deviceInfo.IsEnabled,
                        IsLoopback = deviceInfo.IsLoopback,
                        DeviceType = DeviceType.Wasapi,
                        DefaultSampleRate = info.Frequency,
                        MinBufferLength = 0, // WASAPI doesn't use buffer length
                        Latency = 0,
                    };

                    // Zones are populated from user mappings
                    PopulateZones(device, deviceNumber);

                    _devices.Add(device);
                    addedDeviceIds?.Add(device.Id);
                }
                catch
                {
                    // BassWasapi.Free releases the driver that Init just opened, so a failure part
                    // way through leaves nothing half-registered.
                    BassWasapi.Free();
                    throw;
                }
            }
            else
            {
                logger.LogWarning(
                    "[AUDIO] Failed to initialize WASAPI device {Name} ({Id})",
                    name,
                    i);
            }
        }
    }

    /// <summary>
    /// Initializes ASIO output devices.
    /// </summary>
    /// <param name="existingByIdentity">Existing devices keyed by (name, type) for reusing IDs.</param>
    /// <param name="addedDeviceIds">Optional sink for the Id of every device freshly initialized by this pass.</param>
    private void InitializeAsioDevices(Dictionary<(string Name, DeviceType Type), Device> existingByIdentity, List<Guid>? addedDeviceIds = null)
    {
        logger.LogInformation("Starting ASIO enumeration. BassAsio.DeviceCount={Count}", BassAsio.DeviceCount);

        // Count devices by trying to get info for each index until failure
        // (BassAsio.DeviceCount seems to always return 0)
        int validDeviceCount = 0;
        // Indexes are probed up to 100 until a blank name or an exception ends the list. The loop
        // therefore stops at the first gap, and drivers beyond a gap are not seen.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                var deviceInfo = BassAsio.GetDeviceInfo(i);
                logger.LogDebug("GetDeviceInfo({Index}): Name='{Name}', Driver='{Driver}'",
                    i, deviceInfo.Name ?? "(null)", deviceInfo.Driver ?? "(null)");

                if (string.IsNullOrEmpty(deviceInfo.Name))
                {
                    logger.LogDebug("Empty device name at index {Index}, stopping enumeration", i);
                    break;
                }
                validDeviceCount++;
            }
            catch (Exception exInit)
            {
                // No more devices available
                logger.LogDebug(exInit, "Reached end of ASIO device enumeration at index {Index}", i);
                break;
            }
        }

        logger.LogInformation("ASIO enumeration complete. Found {Count} devices (BassAsio.DeviceCount={CountProperty})",
            validDeviceCount, BassAsio.DeviceCount);

        // GetDeviceInfo is called again rather than reusing the probe results, so a driver list
        // that changes between the two loops can shift names.
        for (int i = 0; i < validDeviceCount; i++)
        {
            var deviceInfo = BassAsio.GetDeviceInfo(i);
            var name = AsioDeviceName(i, deviceInfo.Name); // Use device index assigned by BASS
            logger.LogInformation("ASIO device {Index}: {Name}", i, name);

            // Skip "Default" ASIO device
            if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogDebug("Skipping 'Default' ASIO device at index {Index}", i);
                continue;
            }

            // An ASIO device that is already tracked is left untouched.
            if (DeviceAlreadyPresent(name, DeviceType.Asio))
            {
                logger.LogDebug("ASIO device {Name} already present; leaving untouched", name);
                continue;
            }

            // Exclusion of specific ASIO drivers by the user
            if (IsExcludedOutputDevice(name))
            {
                logger.LogInformation("Skipping ASIO device '{Name}' (excluded via ExcludedOutputDevices setting)", name);
                continue;
            }

            // Initialize device with error handling - try with Thread flag first, fallback without flags if failed
            bool initialized = BassAsio.Init(i, AsioInitFlags.Thread);
            if (!initialized)
            {
                var lastError = BassAsio.LastError;
                logger.LogWarning(
                    "[AUDIO] Failed to initialize ASIO device {Name} ({Id}) with Thread flag: {Error} (Code: {Code}). Trying without Thread flag...",
                    name,
                    i,
                    lastError,
                    (int)lastError);

                initialized = BassAsio.Init(i, AsioInitFlags.None);
            }

            if (initialized)
            {
                try
                {
                    // Query ASIO info with try-catch for error handling
                    int actualOutputCount = 0;

                    bool infoLoaded = BassAsio.GetInfo(out AsioInfo info);
                    if (infoLoaded)
                    {
                        actualOutputCount = info.Outputs;
                        logger.LogInformation("ASIO device {Name} initialized successfully. Outputs: {Outputs}, Inputs: {Inputs}",
                            name, info.Outputs, info.Inputs);
                    }
                    else
                    {
                        logger.LogWarning("Failed to get ASIO info for device {Name} ({Id}): {Error}",
                            name, i, BassAsio.LastError);
                    }

                    // A driver with no outputs, or whose info could not be read, is freed again.
                    // This keeps it from holding the device open for nothing. Its inputs are
                    // picked up later by InitializeAsioInputChannels, which opens it itself.
                    if (actualOutputCount == 0)
                    {
                        logger.LogWarning("ASIO device {Name} has 0 output channels, skipping", name);
                        BassAsio.Free();
                        continue;
                    }

                    // Read the rate the driver runs at (the device is already initialized)
                    ManagedBass.Asio.BassAsio.CurrentDevice = i;
                    int sampleRate = (int)BassAsio.Rate;
                    logger.LogInformation("ASIO device {Name} running at {Rate} Hz", name, sampleRate);

                    int deviceNumber = ++_deviceCounter;

                    // Reuse ID if exists; otherwise create new deterministic GUID
                    var identity = (name, DeviceType.Asio);
                    var deviceId = GuidHelper.Create($"{name}|{DeviceType.Asio}");

                    // The existing ID is logged but not adopted. ASIO devices always take the GUID
                    // derived from "{name}|Asio", and a mismatch is only warned about.
                    if (existingByIdentity.TryGetValue(identity, out var existing))
                    {
                        if (existing.Id != deviceId)
                        {
                            logger.LogWarning("Generated ID {NewId} differs from Existing ID {OldId} for {Name}", deviceId, existing.Id, name);
                        }
                        else
                        {
                            logger.LogInformation("Reusing existing device ID for {Name}: {Id}", name, deviceId);
                        }

                        // Removing the entry marks this device as still present. Whatever is left
                        // in existingByIdentity after all passes is logged as removed.
                        existingByIdentity.Remove(identity);
                    }

                    // Build device (with output channel names for BASS_ASIO_ChannelGetInfo debugging)
                    var device = new Device(
                        id: deviceId,
                        name: name,
                        nativeId: i,
                        speakers: actualOutputCount,
                        sampleRate: sampleRate)
                    {
                        DeviceNumber = deviceNumber,
                        DeviceType = DeviceType.Asio,
                        IsInitialized = true,
                        IsEnabled = true,
                    };

                    // Store output channel names (useful for diagnosing zone->channel mappings)
                    for (int ch = 0; ch < actualOutputCount; ch++)
                    {
                        var chName = "";
                        try
                        {
                            var chInfo = BassAsio.ChannelGetInfo(false, ch);
                            chName = chInfo.Name ?? "";
                        }
                        catch { }
                        device.ChannelNames.Add(chName);
                    }

                    // Zones are populated from user mappings
                    PopulateZones(device, deviceNumber);

                    _devices.Add(device);
                    addedDeviceIds?.Add(device.Id);
                    logger.LogInformation("Added ASIO device: {Name} with {Channels} output channels", device.Name, device.ChannelCount);

                    // Keep device initialized to avoid re-initialization conflicts;
                    // register for driver notifications on it.
                    ManagedBass.Asio.BassAsio.CurrentDevice = i;
                    // A single delegate is shared by every ASIO driver. The driver index passed as
                    // the user value is how OnAsioNotify tells them apart.
                    _asioNotifyProc ??= OnAsioNotify;
                    if (!BassAot.AsioSetNotify(_asioNotifyProc, i))
                    {
                        logger.LogWarning(
                            "Failed to register ASIO notifications for {Name}: {Error}",
                            name,
                            BassAsio.LastError);
                    }
                }
                catch (Exception exException) // Catch any exceptions during initialization
                {
                    // On failure the driver is freed while it is still current, and the exception
                    // is rethrown. The refresh stops and leaves devices added so far in place.
                    logger.LogError(exException, "Exception while initializing ASIO device {Name} ({Id})", name, i);
                    BassAsio.Free();
                    throw;
                }
            }
            else
            {
                var lastError = BassAsio.LastError;
                logger.LogWarning(
                    "[AUDIO] Failed to initialize ASIO device {Name} ({Id}): {Error} (Code: {Code})",
                    name,
                    i,
                    lastError,
                    (int)lastError);
            }
        }
    }

    /// <summary>
    /// Rebuilds the input device list from all available input methods.
    /// </summary>
    /// Order of operations:
    /// 1. WASAPI input devices
    /// 2. ASIO input channels
    private void RefreshInputDevicesInternal()
    {
        logger.LogInformation("=== Starting input device enumeration ===");
        logger.LogInformation("DefaultOutputType: {Type}", settings.DefaultOutputType);

        // A full refresh discards every input entry and restarts numbering at 1. This is unlike
        // the incremental path, which keeps offline placeholders.
        _inputDevices.Clear();
        _inputDeviceCounter = 0;

        // Initialize WASAPI Input Devices first
        logger.LogInformation("Initializing WASAPI input devices");
        InitializeWasapiInputDevices();

        // Then ASIO input channels
        logger.LogInformation("Initializing ASIO input channels");
        InitializeAsioInputChannels();

        int wasapiCount = _inputDevices.Count(d => d.DeviceType == DeviceType.Wasapi);
        int asioCount = _inputDevices.Count(d => d.DeviceType == DeviceType.Asio);
        logger.LogInformation(
            "=== Input device enumeration complete: {Total} total ({WASAPI} WASAPI, {ASIO} ASIO) ===",
            _inputDevices.Count, wasapiCount, asioCount);
    }

    /// <summary>
    /// Determines whether an input device with the given stable GUID already exists.
    /// </summary>
    private bool InputDeviceAlreadyPresent(Guid deviceId)
    {
        return _inputDevices.Any(d => d.Id == deviceId);
    }

    /// <summary>
    /// An offline placeholder whose endpoint is present again is brought back online and reported
    /// as added. Returns false when no offline placeholder has this id.
    /// </summary>
    private bool RestoreOfflineInput(Guid deviceId, bool isEnabled, List<Guid>? addedInputIds)
    {
        var offlineInput = _inputDevices.FirstOrDefault(d => d.Id == deviceId && !d.IsEnabled);
        if (offlineInput == null)
            return false;
        offlineInput.IsEnabled = isEnabled;
        addedInputIds?.Add(offlineInput.Id);
        logger.LogInformation("WASAPI input device back online: {Name}", offlineInput.Name);
        return true;
    }

    /// <summary>
    /// Refreshes input devices incrementally: adds new devices and marks missing devices as offline.
    /// </summary>
    private void RefreshInputDevicesIncremental(DeviceRefreshResult result)
    {
        logger.LogInformation("Refreshing input devices incrementally");

        // Re-scan WASAPI
        InitializeWasapiInputDevices(result.AddedInputDeviceIds);

        // Re-scan ASIO
        InitializeAsioInputChannels(result.AddedInputDeviceIds);

        // Mark input devices as offline when they no longer appear in enumeration
        var presentIds = EnumeratePresentInputIds();

        // Inputs that have disappeared are never removed from the list. They stay as offline
        // placeholders so that attached players survive. The IsEnabled/IsInitialized check makes
        // sure each loss is reported and freed only once, not on every later refresh.
        foreach (var inputDevice in _inputDevices)
        {
            if (!presentIds.Contains(inputDevice.Id))
            {
                if (inputDevice.IsEnabled || inputDevice.IsInitialized)
                {
                    logger.LogInformation(
                        "Input device removed (kept as offline placeholder): {Name} ({Id}) with {PlayerCount} player(s)",
                            inputDevice.Name, inputDevice.Id, inputDevice.PlayerIds.Count);

                    // Free streams when an ASIO input physically disappears
                    if (inputDevice.DeviceType == DeviceType.Asio)
                    {
                        // A disappearing ASIO input frees only its push streams. The driver handle
                        // itself is released only through the output device path.
                        FreeAsioInputStreams(inputDevice.NativeId);
                    }

                    // Keep players attached; physical device is offline
                    inputDevice.IsEnabled = false;
                    inputDevice.IsInitialized = false;
                    result.RemovedInputDeviceIds.Add(inputDevice.Id);
                }
            }
        }
    }

    /// <summary>
    /// Stable GUIDs of every input currently enumerable, derived from the same naming
    /// logic the WASAPI/ASIO input enumerators use — lets an incremental refresh spot removed inputs.
    /// </summary>
    private HashSet<Guid> EnumeratePresentInputIds()
    {
        var presentIds = new HashSet<Guid>();

        for (int i = 0; i < BassWasapi.DeviceCount; i++)
        {
            var info = BassWasapi.GetDeviceInfo(i);
            if (!info.IsInput || !info.IsEnabled)
            {
                continue;
            }

            var name = WasapiDeviceName(i, info.Name);
            if (name.Contains("Default", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The GUID strings here must stay byte-for-byte identical to those in
            // InitializeWasapiInputDevices. If they differ, a present loopback input would be
            // reported as removed on every refresh.
            if (info.IsLoopback)
            {
                // The "All" entry exists only for loopback endpoints with more than one channel. A
                // mono endpoint gets just its "|0" entry.
                if (info.MixChannels > 1)
                {
                    presentIds.Add(GuidHelper.Create($"{name}|{DeviceType.Wasapi}|Loopback|All"));
                }

                for (int channel = 0; channel < info.MixChannels; channel++)
                {
                    presentIds.Add(GuidHelper.Create($"{name}|{DeviceType.Wasapi}|Loopback|{channel}"));
                }
            }
            else
            {
                presentIds.Add(GuidHelper.Create($"{name}|{DeviceType.Wasapi}"));
            }
        }

        // This loop uses BassAsio.DeviceCount as InitializeAsioInputChannels does, so the present
        // set and the tracked set come from the same enumeration.
        for (int i = 0; i < BassAsio.DeviceCount; i++)
        {
            var info = BassAsio.GetDeviceInfo(i);
            var name = AsioDeviceName(i, info.Name);

            if (!string.IsNullOrEmpty(name))
            {
                // The ID is added for any named ASIO device, whether or not it has input channels.
                // Only devices with inputs ever appear in _inputDevices, so the extra IDs match
                // nothing.
                presentIds.Add(GuidHelper.Create($"{name}|{DeviceType.Asio}|Input"));
            }
        }

        return presentIds;
    }

    /// <summary>
    /// Frees the BASS push streams that back an ASIO input device's recording channels.
    /// Called when an ASIO input physically disappears so no handles are
    /// left dangling for a device that is no longer present.
    /// </summary>
    private void FreeAsioInputStreams(int deviceIndex)
    {
        foreach (var key in _asioInputStreams.Keys.Where(k => k.DeviceIndex == deviceIndex).ToList())
        {
            if (_asioInputStreams.TryGetValue(key, out int stream) && stream != 0)
            {
                try
                {
                    Bass.StreamFree(stream);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to free ASIO input push stream for device {Dev} ch {Ch}", key.DeviceIndex, key.ChannelIndex);
                }
            }

            _asioInputStreams.Remove(key);
        }
    }

    private void InitializeWasapiInputDevices(List<Guid>? addedInputIds = null)
    {
        int deviceCount = BassWasapi.DeviceCount;
        logger.LogInformation("Scanning {Count} WASAPI devices for inputs...", deviceCount);

        for (int i = 0; i < deviceCount; i++)
        {
            var info = BassWasapi.GetDeviceInfo(i);
            var name = WasapiDeviceName(i, info.Name);

            logger.LogDebug(
                "WASAPI Device {Index}: Name='{Name}', IsInput={IsInput}, IsEnabled={IsEnabled}, IsLoopback={IsLoopback}",
                i, name, info.IsInput, info.IsEnabled, info.IsLoopback);

            if (!info.IsInput)
            {
                logger.LogDebug("Skipping device {Index} '{Name}' - not an input device", i, name);
                continue;
            }

            if (!info.IsEnabled)
            {
                logger.LogDebug("Skipping device {Index} '{Name}' - not enabled", i, name);
                continue;
            }

            if (name.Contains("Default", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogDebug("Skipping device {Index} '{Name}' - is a Default device", i, name);
                continue;
            }

            // Handle loopback devices - an all-channels device first, then one per channel
            if (info.IsLoopback)
            {
                // Create first device with all channels (lower device number)
                if (info.MixChannels > 1)
                {
                    var allChannelsInputId = GuidHelper.Create($"{name}|{DeviceType.Wasapi}|Loopback|All");
                    if (!RestoreOfflineInput(allChannelsInputId, info.IsEnabled, addedInputIds) && !InputDeviceAlreadyPresent(allChannelsInputId))
                    {
                        int inputDeviceNumber = ++_inputDeviceCounter;
                        var inputDevice = new InputDevice(
                            id: allChannelsInputId,
                            name: name,
                            nativeId: i,  // Use same native ID for loopback
                            channelCount: info.MixChannels,
                            sampleRate: SampleRate)
                        {
                            DeviceNumber = inputDeviceNumber,
                            DeviceType = DeviceType.Wasapi,
                            IsEnabled = info.IsEnabled,
                            IsLoopback = true,
                            SourceChannelIndex = -1,  // -1 = capture all channels
                        };

                        _inputDevices.Add(inputDevice);
                        addedInputIds?.Add(inputDevice.Id);
                        logger.LogInformation("Added WASAPI loopback input: {Name} (all {Channels} channels)", inputDevice.Name, inputDevice.ChannelCount);
                    }
                }

                // Then create per-channel devices (higher device numbers)
                for (int ch = 0; ch < info.MixChannels; ch++)
                {
                    var loopChannelId = GuidHelper.Create($"{name}|{DeviceType.Wasapi}|Loopback|{ch}");
                    if (!RestoreOfflineInput(loopChannelId, info.IsEnabled, addedInputIds) && !InputDeviceAlreadyPresent(loopChannelId))
                    {
                        int inputDeviceNumber = ++_inputDeviceCounter;
                        var inputDevice = new InputDevice(
                            id: loopChannelId,
                            name: $"{name} - Ch {ch + 1}",
                            nativeId: i,  // Use same native ID for loopback
                            channelCount: 1,  // Single channel per device
                            sampleRate: SampleRate)
                        {
                            DeviceNumber = inputDeviceNumber,
                            DeviceType = DeviceType.Wasapi,
                            IsEnabled = info.IsEnabled,
                            IsLoopback = true,
                            SourceChannelIndex = ch,  // Capture specific channel
                        };

                        _inputDevices.Add(inputDevice);
                        addedInputIds?.Add(inputDevice.Id);
                        logger.LogInformation("Added WASAPI loopback input: {Name} (Channel {Ch})", inputDevice.Name, ch + 1);
                    }
                }
                continue;
            }

            // Regular input device
            var inputDeviceId = GuidHelper.Create($"{name}|{DeviceType.Wasapi}");
            if (!RestoreOfflineInput(inputDeviceId, info.IsEnabled, addedInputIds) && !InputDeviceAlreadyPresent(inputDeviceId))
            {
                int inputDeviceNumber = ++_inputDeviceCounter;
                var inputDevice = new InputDevice(
                    id: inputDeviceId,
                    name: name,
                    nativeId: i,
                    channelCount: info.MixChannels,
                    sampleRate: SampleRate)
                {
                    DeviceNumber = inputDeviceNumber,
                    DeviceType = DeviceType.Wasapi,
                    IsEnabled = info.IsEnabled,
                    IsLoopback = false,
                    SourceChannelIndex = -1,  // -1 = capture all channels
                };

                _inputDevices.Add(inputDevice);
                addedInputIds?.Add(inputDevice.Id);
                logger.LogInformation("Added WASAPI input device: {Name} with {Channels} channels", inputDevice.Name, inputDevice.ChannelCount);
            }
        }

        logger.LogInformation("WASAPI input enumeration complete: {Count} input devices found", _inputDevices.Count(d => d.DeviceType == DeviceType.Wasapi));
    }

    private void InitializeAsioInputChannels(List<Guid>? addedInputIds = null)
    {
        int deviceCount = BassAsio.DeviceCount;
        logger.LogInformation("Scanning {Count} ASIO devices for inputs...", deviceCount);

        // This enumeration relies on BassAsio.DeviceCount, while the output path probes indexes
        // itself because of that property. If the property reads 0, this loop finds no ASIO
        // inputs.
        for (int i = 0; i < BassAsio.DeviceCount; i++)
        {
            var deviceInfo = BassAsio.GetDeviceInfo(i);
            var name = AsioDeviceName(i, deviceInfo.Name);

            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // An existing input device is left untouched by incremental refreshes: no channel
            // toggling or stream churn on the running driver.
            if (InputDeviceAlreadyPresent(GuidHelper.Create($"{name}|{DeviceType.Asio}|Input")))
            {
                logger.LogDebug("ASIO input device {Name} already present; leaving untouched", name);
                continue;
            }

            // Exclusion of specific ASIO drivers by the user
            if (IsExcludedOutputDevice(name))
            {
                logger.LogInformation("Skipping ASIO inputs of '{Name}' (device excluded via ExcludedOutputDevices setting)", name);
                continue;
            }

            logger.LogDebug("ASIO Device {Index}: Name='{Name}'", i, name);

            // Check if device is already initialized (e.g. was used as output)
            bool alreadyInitialized = _devices.Any(d => d.DeviceType == DeviceType.Asio && d.NativeId == i);
            if (!alreadyInitialized)
            {
                if (!BassAsio.Init(i, AsioInitFlags.Thread))
                {
                    logger.LogDebug("Could not initialize ASIO device {Index} '{Name}' for input enumeration: {Error}",
                        i, name, BassAsio.LastError);
                    continue; // Skip if device can't be initialized
                }
            }
            else
            {
                // Select the device before querying it.
                BassAsio.CurrentDevice = i;
            }

            if (!BassAsio.GetInfo(out AsioInfo info))
            {
                logger.LogWarning("Failed to get ASIO info for device {Index}: {Name}", i, name);
                if (!alreadyInitialized)
                {
                    BassAsio.Free();
                }
                continue;
            }

            logger.LogDebug("ASIO Device {Index} '{Name}' has {Inputs} input channels, {Outputs} output channels",
                i, name, info.Inputs, info.Outputs);

            if (info.Inputs > 0)
            {
                // Get the actual sample rate the ASIO device is running at (don't force a new rate)
                ManagedBass.Asio.BassAsio.CurrentDevice = i;
                int sampleRate = (int)ManagedBass.Asio.BassAsio.Rate;
                logger.LogInformation("ASIO device {Device} running at {Rate} Hz (will create push streams at this rate)", name, sampleRate);

                // Create the ASIO input device.
                int inputDeviceNumber = ++_inputDeviceCounter;
                var inputDevice = new InputDevice(
                    id: GuidHelper.Create($"{name}|{DeviceType.Asio}|Input"),
                    name: $"{name} (Input)",
                    nativeId: i,
                    channelCount: info.Inputs,
                    sampleRate: sampleRate)
                {
                    DeviceNumber = inputDeviceNumber,
                    DeviceType = DeviceType.Asio,
                    IsEnabled = true,
                    IsInitialized = alreadyInitialized,
                };
                _inputDevices.Add(inputDevice);
                addedInputIds?.Add(inputDevice.Id);

                // Store channel names
                for (int ch = 0; ch < info.Inputs; ch++)
                {
                    var chName = "";
                    try
                    {
                        var chInfo = BassAsio.ChannelGetInfo(true, ch);
                        chName = chInfo.Name ?? "";
                    }
                    catch { }
                    inputDevice.ChannelNames.Add(chName);
                }

                logger.LogInformation("Added ASIO input device: {Name} with {Channels} input channels", inputDevice.Name, info.Inputs);

                // Pre-enable all input channels and keep them paused until a capture track
                // actually needs audio.
                logger.LogInformation("Pre-enabling all {Count} ASIO input channels for device {Device}", info.Inputs, name);

                // Only restart the driver if it was already running a moment ago.
                bool wasStarted = BassAsio.IsStarted;

                // Stop the ASIO device before enabling input channels.
                if (wasStarted)
                {
                    logger.LogInformation("Stopping ASIO device {Device} to enable input channels (outputs will resume automatically)", name);
                    BassAsio.Stop();
                }

                // Every input channel gets its own mono float decoding push stream at the driver's
                // current rate. If creating or attaching stream N fails, the streams for channels
                // 0..N-1 are freed and removed, and no further channels are tried. So a device
                // ends with either a full set of streams or none from this pass.
                for (int ch = 0; ch < info.Inputs; ch++)
                {
                    // Create a decoding push stream on the "No Sound" device, then attach it
                    // to the ASIO input channel.
                    Bass.CurrentDevice = 0;
                    int pushStream = Bass.CreateStream(
                        sampleRate,
                        1,
                        BassFlags.Float | BassFlags.Decode,
                        StreamProcedureType.Push);

                    if (pushStream == 0)
                    {
                        var err = Bass.LastError;
                        logger.LogError("Failed to create push stream for ASIO input channel {Channel}: {Error}", ch, err);

                        // Clean up already-created streams
                        for (int cleanup = 0; cleanup < ch; cleanup++)
                        {
                            if (_asioInputStreams.TryGetValue((i, cleanup), out int existing))
                            {
                                Bass.StreamFree(existing);
                                _asioInputStreams.Remove((i, cleanup));
                            }
                        }
                        break; // Stop enabling if we can't create stream
                    }

                    // Switch to ASIO device and enable the pre-created stream as input
                    ManagedBass.Asio.BassAsio.CurrentDevice = i;
                    if (!ManagedBass.Asio.BassAsio.ChannelEnableBass(true, ch, pushStream, false))
                    {
                        var err = BassAsio.LastError;
                        logger.LogError("Failed to enable ASIO input channel {Channel}: {Error}", ch, err);
                        Bass.StreamFree(pushStream);

                        // Clean up streams created so far so we don't leak native handles
                        for (int cleanup = 0; cleanup < ch; cleanup++)
                        {
                            if (_asioInputStreams.TryGetValue((i, cleanup), out int existing))
                            {
                                Bass.StreamFree(existing);
                                _asioInputStreams.Remove((i, cleanup));
                            }
                        }
                        break;
                    }

                    if (!ManagedBass.Asio.BassAsio.ChannelPause(true, ch))
                    {
                        logger.LogWarning("Failed to pause ASIO input channel {Channel} after enabling: {Error}", ch, ManagedBass.Asio.BassAsio.LastError);
                    }

                    // Track the created push stream so it can be cleaned up when the device goes away.
                    _asioInputStreams[(i, ch)] = pushStream;
                    logger.LogDebug("Pre-enabled and paused ASIO input channel {Channel} on device {Device}", ch, name);
                }

                // Resume the ASIO device if it was running before.
                if (wasStarted)
                {
                    bool restartSucceeded = ManagedBass.Asio.BassAsio.Start(0, 0);
                    if (!restartSucceeded)
                    {
                        var err = ManagedBass.Asio.BassAsio.LastError;
                        // Errors.Already means the driver is running again already. That is the
                        // state this code wanted, so it is not logged as a failure.
                        if (err != ManagedBass.Errors.Already)
                        {
                            logger.LogWarning("Failed to restart ASIO device {Device} after enabling input channels: {Error}", name, err);
                        }
                    }
                    else
                    {
                        logger.LogInformation("Restarted ASIO device {Device} - all input channels pre-enabled and paused, outputs resumed", name);
                    }
                }

                logger.LogInformation("Pre-enabled {Count} ASIO input channels for device {Device}", _asioInputStreams.Count(kvp => kvp.Key.DeviceIndex == i), name);
            }

            // Only free devices we initialized, not ones that were already initialized for output
            if (!alreadyInitialized)
            {
                BassAsio.Free();
            }
        }

        logger.LogInformation("ASIO input enumeration complete: {Count} input devices found", _inputDevices.Count(d => d.DeviceType == DeviceType.Asio));
    }
}
