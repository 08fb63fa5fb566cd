using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Contract for the device-level audio layer: lifecycle, device discovery, zone realization and the
/// ASIO reopen used for driver recovery.
/// </summary>
public interface IAudioEngine
{
    /// <summary>
    /// Initialize before any device or zone query; IsInitialized reports whether this has
    /// completed.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task ShutdownAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Device>> GetDevicesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A refresh returns a result describing what changed, unlike GetDevicesAsync, which only reads
    /// the current list.
    /// </summary>
    Task<DeviceRefreshResult> RefreshDevicesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, so callers can read offline zones without awaiting; zones here are those whose
    /// device is not present.
    /// </summary>
    IReadOnlyList<Zone> GetOfflineZones();
    /// <summary>
    /// Applies the zone configuration to the devices found by the last refresh, so it should follow
    /// RefreshDevicesAsync after a device change.
    /// </summary>
    Task RealizeZonesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the list of channels the matrix could open right now — the devices'
    /// permanent capabilities merged with any port the physical-port watcher has found
    /// since startup. Lightweight (static driver query, no driver reinit). The Zone
    /// Editor uses it so its destination dropdowns include a port that appeared after
    /// the app launched.
    /// </summary>
    Task<IReadOnlyList<OutputEndpointInfo>> GetAvailableOutputEndpointsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// True if the device is currently streaming — it is the active output of its zone,
    /// or a member of an active multi-backend device zone. <c>false</c> means it is
    /// preempted or untargeted. The Devices page uses it to show a speaker that other
    /// software holds as streaming — the app never got a stop for it — as off, since
    /// <see cref="Device.IsOffline"/> alone can't see it: a preempted device's port stays
    /// present. Lightweight; takes no driver lock.
    /// </summary>
    bool IsOutputEndpointEnabled(Guid deviceId);

    /// <summary>
    /// Re-open the ASIO driver for a device, choosing exactly the channels the
    /// supplied zone outputs need. Valid for ASIO devices only.
    ///
    /// This is the precise recovery for an ASIO driver seized by a higher-priority
    /// application: recreate the wrapper (so its session is acquired fresh, cleanly
    /// and uncontended) and register the outputs. For the output side it subsumes
    /// <c>ReleaseDevice</c> — the old wrapper is disposed first, so no separate
    /// release is needed. Safe whether or not the driver was seized.
    ///
    /// <paramref name="activeInputChannels"/> is the 0-based channels of this device's
    /// ASIO <em>input</em> that currently-loaded players are reading. A zone output that
    /// would re-fan the device's own input onto those outputs under a fresh wrapper —
    /// because its resolved output selection matches those channels — is skipped
    /// (the input probe is not loaded), so the otherwise-targeted output stays silent
    /// rather than hearing the player's audio. The caller must hold those channels'
    /// input probes live (e.g. <see cref="IPlayerManager.RunWithAsioInputsHeld{T}"/>)
    /// across the call so the engine treats them as occupied while it opens the wrapper.
    /// Pass an empty set for non-Player zone sources, where no input is loaded —
    /// the full output set is opened.
    ///
    /// This is the one atomic ASIO reopen operation: there is no platform-facing
    /// wrapper lifecycle API beside it. Cross-device isolation (a reopen never
    /// touches any other device's driver) holds because the only implementation
    /// reaches its driver through a per-device injected object.
    /// </summary>
    AsioReopenResult ReopenAsioDriver(
        Guid deviceId,
        IReadOnlyList<AsioZoneOutput> outputs,
        IReadOnlySet<int> activeInputChannels);

    // --- Input Device API ---

    /// <summary>
    /// Get all available input devices (physical inputs, not zones).
    /// </summary>
    Task<IReadOnlyList<InputDevice>> GetInputDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Refresh the list of available input devices.
    /// </summary>
    Task RefreshInputDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve an ASIO input (device index + 0-based channel) to its BASS handle on demand.
    ///
    /// Player takeover uses this instead of probing by input-channel id. The mic used to go through
    /// a probe keyed at <c>ASIO_INPUT_CHANNEL_BASE + n</c>, which never existed for ASIO input — so input
    /// takeover failed outright for ASIO players. The ASIO input bus is a live BASS stream by design; this
    /// resolves that stream for whichever channel a player is currently configured to read.
    ///
    /// Pure query: creates no BASS state, touches no live stream.
    /// </summary>
    int GetAsioInputStreamHandle(int deviceIndex, int channelIndex);

    /// <summary>
    /// Engine-wide sample rate; values from it are only meaningful once IsInitialized is true.
    /// </summary>
    int SampleRate { get; }
    bool IsInitialized { get; }

    /// <summary>
    /// Refreshes the engine's per-play network settings — currently mDNS output-device
    /// discovery opt-in — from the file the playback host writes on each play and refresh.
    /// The playback host always runs in a separate process, so CLI and GUI harnesses alike
    /// land here; it is the main process's cue to apply settings changed while it held the
    /// devices. Per-launch settings (the bind IP, the proxy) are not read here — they are
    /// fixed when the one engine process starts.
    /// </summary>
    void ApplyNetworkSettings();
}
