using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Interop;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Core.Serialization;
using ManagedBass;
using ManagedBass.Mix;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Owns the BASS encoder/cast chain of every <see cref="ZoneKind.Stream"/> zone.
///
/// <para>Per stream zone there is one BASSmix channel that is registered with the
/// routing layer as the zone's output (<see cref="IMatrixRouter.RegisterStreamZone"/>).
/// An encoder attached to that mixer produces Ogg/Opus or MP3; it is served to
/// listeners on the configured port and/or sent to the configured cast server.</para>
///
/// <para>BASS enters the encoder callbacks on its own threads, so the handlers here
/// contain their failures instead of letting them escape into native code.</para>
/// </summary>
public sealed class StreamZoneHost : IStreamZoneHost
{
    private readonly ILogger<StreamZoneHost> _logger;
    private readonly IAudioEngine _audioEngine;
    private readonly IMatrixRouter _matrixRouter;
    private readonly IZoneDefinitionStore _definitionStore;
    private readonly IPlayerManager _playerManager;
    private readonly IEventPublisher _eventPublisher;

    /// <summary>The message shown on stream zones while streaming is not licensed.</summary>
    private const string LicenseErrorMessage = "Streaming requires a license upgrade";

    /// <summary>First retry delay; doubles on each failure up to <see cref="MaxRetrySeconds"/>.</summary>
    private const int InitialRetrySeconds = 5;

    /// <summary>Ceiling for the retry delay.</summary>
    private const int MaxRetrySeconds = 30;

    // Encoder notification codes (BASS_ENCODE_NOTIFY_*).
    private const uint NotifyEncoder = 1;
    private const uint NotifyCast = 2;
    private const uint NotifyServer = 3;
    private const uint NotifyCastTimeout = 0x10000;
    private const uint NotifyQueueFull = 0x10001;

    private readonly Lock _lock = new();
    private readonly Dictionary<Guid, LiveStream> _streams = new();
    private readonly Dictionary<Guid, long> _playerStartTicks = new();
    /// <summary>
    /// Until SetLicenseCheck is called, streaming counts as licensed.
    /// </summary>
    private Func<bool> _isLicensed;
    private Func<Guid, Task>? _onChainRebuilt;
    private volatile bool _started;
    private CancellationTokenSource? _cts;

    public StreamZoneHost(
        ILogger<StreamZoneHost> logger,
        IAudioEngine audioEngine,
        IMatrixRouter matrixRouter,
        IZoneDefinitionStore definitionStore,
        IPlayerManager playerManager,
        IEventPublisher eventPublisher)
    {
        _logger = logger;
        _audioEngine = audioEngine;
        _matrixRouter = matrixRouter;
        _definitionStore = definitionStore;
        _playerManager = playerManager;
        _eventPublisher = eventPublisher;
        _isLicensed = () => true;
    }

    /// <summary>
    /// Wires the license gate.  While it reports unlicensed, every stream zone is shown
    /// as <see cref="StreamState.Error"/> with a license message and no encoder chain is built.
    /// </summary>
    /// <param name="isLicensed">Returns whether streaming is currently licensed.</param>
    public void SetLicenseCheck(Func<bool> isLicensed)
    {
        ArgumentNullException.ThrowIfNull(isLicensed);
        _isLicensed = isLicensed;
    }

    /// <summary>
    /// Wires the callback invoked with a zone's id after its encoder chain was built or
    /// rebuilt.  It runs outside the host's lock; failures are logged and do not stop
    /// the remaining zones from being reported.
    /// </summary>
    public void SetChainRebuiltCallback(Func<Guid, Task> onChainRebuilt)
    {
        ArgumentNullException.ThrowIfNull(onChainRebuilt);
        _onChainRebuilt = onChainRebuilt;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // A restart after StopAsync replaces the cancelled source used by the previous event loop.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        // Metadata is pushed on every player state change.
        _ = Task.Run(() => ConsumePlayerEventsAsync(_cts.Token), CancellationToken.None);

        await SyncAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        _cts?.Cancel();

        var toPublish = new List<StreamZoneStatusChangedEvent>();
        lock (_lock)
        {
            // Copied because TearDownCore removes each stream from the dictionary being iterated.
            foreach (var stream in _streams.Values.ToList())
            {
                TearDownCore(stream, toPublish);
            }
        }

        // Reset only after teardown, so a concurrent SyncAsync that checked _started earlier can
        // still run. It would then build chains again.
        _started = false;
        PublishAll(toPublish);
        return Task.CompletedTask;
    }

    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        if (!_started)
        {
            return;
        }

        // Definitions are loaded before taking the lock because the store is async; the lock is
        // never held across an await.
        var definitions = (await _definitionStore.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(d => d.Kind == ZoneKind.Stream && d.StreamSettings is not null).ToList();

        // Evaluated outside the lock: the callback is external code.
        var licensed = _isLicensed();

        var events = new List<StreamZoneStatusChangedEvent>();
        var rebuiltZoneIds = new List<Guid>();
        lock (_lock)
        {
            var wantedIds = definitions.Select(d => d.Id).ToHashSet();
            // Materialized first because TearDownCore removes entries from _streams during the
            // loop.
            foreach (var stale in _streams.Keys.Where(id => !wantedIds.Contains(id)).ToList())
            {
                TearDownCore(_streams[stale], events);
            }

            foreach (var def in definitions)
            {
                if (!licensed)
                {
                    RealizeUnlicensed(def, events);
                    continue;
                }

                var wasRebuilding = false;
                if (_streams.TryGetValue(def.Id, out var existing))
                {
                    // The fingerprint covers the zone name plus the JSON of all stream settings,
                    // so a rename also rebuilds the chain. A zone whose earlier build failed
                    // (encoder handle 0) is rebuilt even with unchanged settings.
                    if (existing.Snapshot.Fingerprint == StreamZoneSettingsSnapshot.FingerprintOf(def.Name, def.StreamSettings)
                        && existing.EncoderHandle != 0)
                    {
                        continue; // unchanged and running
                    }

                    // The old chain must go before its port is bound again.  If its cast
                    // retry is still in flight, a failed replacement keeps retrying.
                    wasRebuilding = existing.CastAttemptInFlight;
                    TearDownCore(existing, events);
                }

                var live = BuildChain(def, events);
                _streams[def.Id] = live;
                if (live.EncoderHandle != 0)
                {
                    // Reported after the lock is released.
                    rebuiltZoneIds.Add(def.Id);
                }
                else if (wasRebuilding)
                {
                    ScheduleRebuild(live);
                }
            }
        }

        PublishAll(events);
        await NotifyChainsRebuiltAsync(rebuiltZoneIds).ConfigureAwait(false);
        // After a sync, new chains get their current title without waiting for a player event.
        await PushMetadataSafeAsync(cancellationToken).ConfigureAwait(false);
    }

    public IReadOnlyList<Zone> GetZones()
    {
        List<LiveStream> snapshot;
        lock (_lock)
        {
            snapshot = _streams.Values.ToList();
        }

        // Refresh the server listener counts outside the lock.
        foreach (var stream in snapshot)
        {
            RefreshListenerCount(stream);
        }

        return snapshot.Select(s => s.Zone).ToList();
    }

    public Zone? GetZone(Guid id)
    {
        LiveStream? stream;
        lock (_lock)
        {
            _streams.TryGetValue(id, out stream);
        }

        if (stream is null)
        {
            return null;
        }

        RefreshListenerCount(stream);
        return stream.Zone;
    }

    private void RefreshListenerCount(LiveStream live)
    {
        var handle = live.EncoderHandle;
        if (handle == 0 || !live.Settings.ServerEnabled)
        {
            return;
        }

        try
        {
            var clients = BassEncAot.ServerGetClients(handle);
            // uint.MaxValue signals a failed query; the previous count is kept.
            if (clients == uint.MaxValue)
            {
                return; // query failed
            }

            var count = (int)clients;
            if (live.Zone.ListenerCount != count)
            {
                live.Zone.ListenerCount = count;
                Interlocked.Exchange(ref live.Listeners, count);
                // The publish task is not awaited. This runs on caller and callback threads that
                // must not block.
                _eventPublisher.PublishAsync(StatusEvent(live));
            }
        }
        catch (DllNotFoundException)
        {
            // no plugins: nothing to count
        }
    }

    public void Dispose()
    {
        // Blocks on StopAsync, which completes synchronously.
        StopAsync().GetAwaiter().GetResult();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Unlicensed stream zones stay visible with the license message as an
    /// <see cref="StreamState.Error"/>, but no encoder or cast chain is started for them.
    /// Called only under <see cref="_lock"/>; events are published by the caller.
    /// </summary>
    private void RealizeUnlicensed(ZoneDefinition def, List<StreamZoneStatusChangedEvent> events)
    {
        var fingerprint = StreamZoneSettingsSnapshot.FingerprintOf(def.Name, def.StreamSettings!);
        if (_streams.TryGetValue(def.Id, out var existing))
        {
            // Skips rebuilding the Error placeholder when nothing changed, so repeated syncs while
            // unlicensed do not publish the same error again.
            if (existing.MixerHandle == 0 && existing.EncoderHandle == 0
                && existing.Zone.StreamState == StreamState.Error
                && existing.Snapshot.Fingerprint == fingerprint)
            {
                return; // already reported for the same configuration
            }

            TearDownCore(existing, events);
        }

        var zone = def.ToZone(Guid.Empty, isAssigned: true);
        zone.StreamState = StreamState.Error;
        var live = new LiveStream { Zone = zone, Snapshot = StreamZoneSettingsSnapshot.Of(def) };
        _streams[def.Id] = live;
        _logger.LogWarning(
            "Stream zone '{Name}' ({Id}) not started: {Error}", def.Name, def.Id, LicenseErrorMessage);
        events.Add(StatusEvent(live, LicenseErrorMessage));
    }

    /// <summary>
    /// Builds mixer → encoder → (server / cast).  Never throws: a failed chain is torn
    /// down again and the zone is left in the error state.
    /// </summary>
    private LiveStream BuildChain(ZoneDefinition def, List<StreamZoneStatusChangedEvent> events)
    {
        var zone = def.ToZone(Guid.Empty, isAssigned: true);
        // Settings are cloned into the snapshot so later edits to the stored definition cannot
        // change what the running chain reports or uses. Changes arrive only through a rebuild.
        var live = new LiveStream { Zone = zone, Snapshot = StreamZoneSettingsSnapshot.Of(def) };
        var s = live.Settings;

        try
        {
            // The stream mixer needs no output device.
            Bass.CurrentDevice = 0;

            // Float mixer that keeps running while no source feeds it.
            var mixerHandle = BassMix.CreateMixerStream(_audioEngine.SampleRate, 2, BassFlags.Float | BassFlags.MixerNonStop);
            if (mixerHandle == 0)
            {
                return FailStart(live, def, events, $"Mixer creation failed: {Bass.LastError}");
            }

            live.MixerHandle = mixerHandle;
            if (!Bass.ChannelPlay(mixerHandle, false))
            {
                return FailStart(live, def, events, $"Mixer playback failed: {Bass.LastError}");
            }

            var encoderHandle = s.Codec == StreamCodec.Opus
                ? BassEncOpusAot.Start(mixerHandle, $"--bitrate {s.BitrateKbps}", 0, IntPtr.Zero, IntPtr.Zero)
                : BassEncMp3Aot.Start(mixerHandle, $"-b {s.BitrateKbps}", 0, IntPtr.Zero, IntPtr.Zero);
            if (encoderHandle == 0)
            {
                return FailStart(live, def, events, $"Encoder start failed: {Bass.LastError}");
            }

            live.EncoderHandle = encoderHandle;
            // The delegates are stored on the LiveStream so the GC cannot collect them while
            // native code still holds pointers to them. The closures bind this particular
            // instance, not the zone id.
            live.ClientProc = (handle, connect, client, headers, user) => OnClient(live, connect, headers);
            live.NotifyProc = (handle, status, user) => OnNotify(live, status);

            string? castError = null;
            if (s.ServerEnabled)
            {
                // Returns the bound port, or 0 on failure, for example when the port is still
                // held.
                var port = BassEncAot.ServerInit(encoderHandle, s.ServerPort.ToString(), 64000u, 64000u, 2u, live.ClientProc, IntPtr.Zero);
                if (port == 0)
                {
                    return FailStart(live, def, events, $"Port {s.ServerPort} unavailable: {Bass.LastError}");
                }
            }

            // A failed cast with the server enabled is not fatal. The zone goes on air as
            // Reconnecting and the cast is retried by timer.
            if (s.CastEnabled && !TryCastInit(live))
            {
                // Without the server there is no outbound left.
                if (!s.ServerEnabled)
                {
                    return FailStart(live, def, events, $"Cast connection to {s.CastUrl}:{s.CastPort} failed: {Bass.LastError}");
                }

                castError = $"Cast connection to {s.CastUrl}:{s.CastPort} failed: {Bass.LastError}; retrying";
                _logger.LogWarning(
                    "Stream zone '{Name}': {Error}",
                    def.Name, castError);
            }

            // Notifications are attached only once the chain is fully built. A chain abandoned by
            // FailStart never calls OnNotify.
            BassEncAot.SetNotify(encoderHandle, live.NotifyProc, IntPtr.Zero);

            zone.StreamState = castError is null ? StreamState.OnAir : StreamState.Reconnecting;
            // The mixer is registered with the router only after the whole chain succeeded. A
            // failed build is never routed to.
            _matrixRouter.RegisterStreamZone(zone, mixerHandle);
            events.Add(StatusEvent(live, castError));

            if (castError is not null)
            {
                ScheduleCastRetry(live);
            }

            _logger.LogInformation(
                "Stream zone '{Name}' ({Id}) on air: {Codec} {Bitrate} kbps, server={Server}, cast={Cast}",
                def.Name, def.Id, s.Codec, s.BitrateKbps,
                s.ServerEnabled ? s.ServerPort.ToString() : "off",
                s.CastEnabled ? $"{s.CastUrl}:{s.CastPort}" : "off");
            return live;
        }
        catch (DllNotFoundException ex)
        {
            return FailStart(live, def, events, "Audio library missing: " + ex.Message);
        }
    }

    private LiveStream FailStart(LiveStream live, ZoneDefinition def, List<StreamZoneStatusChangedEvent> events, string message)
    {
        // Frees whatever handles were created so far; handles still 0 are skipped.
        FreeChainHandles(live);
        live.Zone.StreamState = StreamState.Error;
        _logger.LogWarning(
            "Stream zone '{Name}' ({Id}) failed to start: {Error}", def.Name, def.Id, message);
        events.Add(StatusEvent(live, message));
        return live;
    }

    /// <summary>
    /// Full chain teardown for stop / rebuild / delete.  Idempotent; never throws.
    /// Called only under <see cref="_lock"/>.
    /// </summary>
    private void TearDownCore(LiveStream live, List<StreamZoneStatusChangedEvent> events)
    {
        lock (live.TimerLock)
        {
            // Disposed is set under TimerLock so ScheduleTimer cannot create a new timer after
            // this point, even from a callback already running.
            live.Disposed = true;
            live.RetryTimer?.Dispose();
            live.RetryTimer = null;
        }

        _matrixRouter.UnregisterStreamZone(live.Zone.Id);

        // A cast connect or title push on another thread may still be using the encoder. Freeing
        // it now would pull the handle out from under that call. FreeDeferred hands the free to
        // that thread, which checks the flag once it retakes _lock.
        if (live.CastAttemptInFlight)
        {
            // A call on the encoder is still running on another thread; that thread
            // frees the handles once it returns and sees this flag.
            live.FreeDeferred = true;
        }
        else
        {
            FreeChainHandles(live);
        }

        _streams.Remove(live.Zone.Id);

        live.Zone.StreamState = StreamState.Offline;
        live.Zone.ListenerCount = 0;
        Interlocked.Exchange(ref live.Listeners, 0);
        events.Add(StatusEvent(live));
        _logger.LogInformation("Stream zone '{Name}' ({Id}) torn down", live.Snapshot.Name, live.Zone.Id);
    }

    private static void FreeChainHandles(LiveStream live)
    {
        try
        {
            if (live.EncoderHandle != 0)
            {
                BassEncAot.EncodeStop(live.EncoderHandle);
            }

            if (live.MixerHandle != 0)
            {
                Bass.StreamFree(live.MixerHandle);
            }
        }
        catch (DllNotFoundException)
        {
            // no plugins: no handles exist to free
        }

        // Zeroed even when the native library is missing, so later checks see no chain.
        live.EncoderHandle = 0;
        live.MixerHandle = 0;
    }

    private bool TryCastInit(LiveStream live)
    {
        var s = live.Settings;
        var url = $"{s.CastUrl}:{s.CastPort}{s.CastMount}";
        var isOgg = s.Codec == StreamCodec.Opus;
        var contentType = isOgg ? "audio/ogg" : "audio/mpeg";

        return BassEncAot.CastInit(
            live.EncoderHandle,
            BassEncAot.EncodeAscii(url),
            BassEncAot.EncodeAsciiOrNull(s.CastPassword),
            BassEncAot.EncodeAscii(contentType),
            BassEncAot.EncodeTitleOrNull(StationNameOf(live), isOgg),
            null,
            null,
            null,
            null,
            (uint)s.BitrateKbps,
            0);
    }

    /// <summary>The configured station name, falling back to the zone's name.</summary>
    private static string StationNameOf(LiveStream live)
    {
        return string.IsNullOrWhiteSpace(live.Settings.StationName) ? live.Snapshot.Name : live.Settings.StationName!;
    }

    /// <summary>
    /// Server client callback: writes the station headers for each connecting listener
    /// and keeps the zone's listener count current.  Server thread.
    /// </summary>
    private bool OnClient(LiveStream live, bool connect, nint headers)
    {
        if (connect)
        {
            IcyHeaders.Write(headers, StationNameOf(live));
        }

        var listeners = connect
            ? Interlocked.Increment(ref live.Listeners)
            : Interlocked.Decrement(ref live.Listeners);
        // A disconnect reported without a matching counted connect would drive the count negative.
        // CompareExchange resets it to 0 only if no other callback has changed it meanwhile.
        if (listeners < 0)
        {
            Interlocked.CompareExchange(ref live.Listeners, 0, listeners);
            listeners = 0;
        }

        live.Zone.ListenerCount = listeners;
        _eventPublisher.PublishAsync(StatusEvent(live));

        // Re-read the server's own count shortly after, off this thread.
        _ = Task.Run(async () =>
        {
            await Task.Delay(250).ConfigureAwait(false);
            RefreshListenerCount(live);
        });
        return true;
    }

    /// <summary>
    /// Encoder notify callback: a lost cast connection is retried on its own; a dead
    /// encoder or server rebuilds the whole chain.
    /// </summary>
    private void OnNotify(LiveStream live, uint status)
    {
        switch (status)
        {
            case NotifyCast:
            case NotifyCastTimeout:
                live.Zone.StreamState = StreamState.Reconnecting;
                _logger.LogWarning(
                    "Stream zone '{Name}': cast connection lost (status 0x{Status:X}); retrying in {Delay}s",
                    live.Snapshot.Name, status, live.RetryDelaySeconds);
                _eventPublisher.PublishAsync(StatusEvent(live, "Cast connection lost; reconnecting"));
                ScheduleCastRetry(live);
                break;

            case NotifyEncoder:
            case NotifyServer:
                live.Zone.StreamState = StreamState.Reconnecting;
                _logger.LogWarning(
                    "Stream zone '{Name}': encoder stopped (status {Status}); rebuilding in {Delay}s",
                    live.Snapshot.Name, status, live.RetryDelaySeconds);
                _eventPublisher.PublishAsync(StatusEvent(live, "Encoder stopped; restarting"));
                ScheduleRebuild(live);
                break;

            case NotifyQueueFull:
                _logger.LogDebug("Stream zone '{Name}': encode queue full, data discarded", live.Snapshot.Name);
                break;
        }
    }

    private void ScheduleCastRetry(LiveStream live)
    {
        ScheduleTimer(live, () => CastRetryTick(live));
    }

    private void ScheduleRebuild(LiveStream live)
    {
        ScheduleTimer(live, () => _ = RebuildAsync(live));
    }

    private static void ScheduleTimer(LiveStream live, Action tick)
    {
        lock (live.TimerLock)
        {
            if (live.Disposed)
            {
                return;
            }

            // Only one pending timer per stream. A new schedule replaces an earlier one, whether
            // it was a cast retry or a rebuild.
            live.RetryTimer?.Dispose();
            // One-shot timer with an infinite period. Every further attempt is scheduled
            // explicitly by the tick.
            live.RetryTimer = new Timer(
                _ => tick(), null, TimeSpan.FromSeconds(live.RetryDelaySeconds), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Cast-only reconnect: the server keeps running during the attempt.  The blocking
    /// cast call is sequenced against teardown via <see cref="LiveStream.CastAttemptInFlight"/> /
    /// <see cref="LiveStream.FreeDeferred"/>.  Timer thread.
    /// </summary>
    private void CastRetryTick(LiveStream live)
    {
        lock (_lock)
        {
            // The timer may fire after the zone was rebuilt, deleted, or recovered. Only the
            // instance still registered, with a live encoder and still Reconnecting, may retry.
            if (!_streams.TryGetValue(live.Zone.Id, out var current) || !ReferenceEquals(current, live)
                || live.EncoderHandle == 0 || live.Zone.StreamState != StreamState.Reconnecting)
            {
                return;
            }

            // The in-flight flag is shared with title pushes, so only one native call runs on an
            // encoder at a time. A busy encoder pushes the retry back by the current delay instead
            // of spinning.
            if (live.CastAttemptInFlight)
            {
                // Another call on the encoder is running: try again later.
                ScheduleCastRetry(live);
                return;
            }

            live.CastAttemptInFlight = true;
        }

        var success = false;
        var unloaded = false;
        try
        {
            success = TryCastInit(live);
        }
        catch (DllNotFoundException)
        {
            unloaded = true;
        }

        StreamZoneStatusChangedEvent? publish = null;
        lock (_lock)
        {
            // Cleared before the deferred-free check so a later teardown of this same instance
            // frees directly instead of deferring to a call that has already ended.
            live.CastAttemptInFlight = false;

            // Teardown ran while the cast call was outside the lock. This thread now owns freeing
            // the handles, and the zone is already out of _streams, so no state or event is
            // updated.
            if (live.FreeDeferred)
            {
                live.FreeDeferred = false;
                FreeChainHandles(live);
                return;
            }

            // After the blocking call the zone may have been replaced or torn down. The result is
            // then dropped, and no state, delay or timer is touched.
            if (unloaded || !_streams.TryGetValue(live.Zone.Id, out var latest)
                || !ReferenceEquals(latest, live) || live.EncoderHandle == 0)
            {
                return;
            }

            if (success)
            {
                live.RetryDelaySeconds = InitialRetrySeconds;
                // Clearing LastTitle makes the next metadata pass see every title as new, so the
                // fresh cast connection gets the current title.
                live.LastTitle = null; // force a metadata push over the fresh connection
                live.Zone.StreamState = StreamState.OnAir;
                _logger.LogInformation("Stream zone '{Name}': cast connection restored", live.Snapshot.Name);
                publish = StatusEvent(live);
            }
            else
            {
                // Exponential backoff capped at MaxRetrySeconds: 5 → 10 → 20 → 30 → 30 seconds. A
                // success resets it to 5.
                live.RetryDelaySeconds = Math.Min(live.RetryDelaySeconds * 2, MaxRetrySeconds);
                _logger.LogWarning(
                    "Stream zone '{Name}': cast reconnect failed: {Error}; next attempt in {Delay}s",
                    live.Snapshot.Name, Bass.LastError, live.RetryDelaySeconds);
                ScheduleCastRetry(live);
            }
        }

        if (publish is not null)
        {
            _eventPublisher.PublishAsync(publish);
            _ = PushMetadataSafeAsync();
        }
    }

    /// <summary>
    /// Tears down and re-creates the entire chain, retrying with an increasing delay on
    /// failure.  Timer thread; serialized against the other zone changes by <see cref="_lock"/>.
    /// </summary>
    private async Task RebuildAsync(LiveStream live)
    {
        try
        {
            var definitions = await _definitionStore.GetAllAsync().ConfigureAwait(false);
            var def = definitions.FirstOrDefault(d => d.Id == live.Zone.Id && d.Kind == ZoneKind.Stream && d.StreamSettings is not null);

            var events = new List<StreamZoneStatusChangedEvent>();
            var rebuiltZoneIds = new List<Guid>();
            lock (_lock)
            {
                // A stale timer from a torn-down or replaced instance must not tear down its
                // successor.
                if (!_streams.TryGetValue(live.Zone.Id, out var current) || !ReferenceEquals(current, live))
                {
                    return;
                }

                // Computed from the old instance before teardown, because BuildChain returns a new
                // LiveStream whose delay starts at InitialRetrySeconds. Without carrying it over,
                // failed rebuilds would never back off past 5 seconds.
                var nextDelay = Math.Min(live.RetryDelaySeconds * 2, MaxRetrySeconds);
                TearDownCore(live, events);

                // The license callback is invoked here under _lock, unlike in SyncAsync.
                if (def is not null && _isLicensed())
                {
                    var rebuilt = BuildChain(def, events);
                    _streams[def.Id] = rebuilt;

                    if (rebuilt.EncoderHandle == 0)
                    {
                        // Only a failed build reschedules itself. A successful one keeps the fresh
                        // 5-second delay for later failures.
                        rebuilt.RetryDelaySeconds = nextDelay;
                        ScheduleRebuild(rebuilt);
                    }
                    else
                    {
                        rebuiltZoneIds.Add(def.Id);
                    }
                }
                // Zone deleted, stream settings cleared or unlicensed: nothing is rebuilt.
            }

            PublishAll(events);
            await NotifyChainsRebuiltAsync(rebuiltZoneIds).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stream zone {ZoneId} rebuild failed", live.Zone.Id);
        }
    }

    /// <summary>
    /// Re-pushes the stream titles on every player state change and records when each
    /// player last started playing.
    /// </summary>
    private async Task ConsumePlayerEventsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var evt in _eventPublisher.SubscribeAsync<PlayerStateChangedEvent>(cancellationToken).ConfigureAwait(false))
            {
                // Recorded even while no chain is running.
                if (evt.NewState == PlaybackState.Playing)
                {
                    lock (_lock)
                    {
                        // TickCount64 is monotonic, so start order is unaffected by clock changes.
                        _playerStartTicks[evt.PlayerId] = Environment.TickCount64;
                    }
                }

                await PushMetadataSafeAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stream zone player-event loop terminated unexpectedly");
        }
    }

    private async Task PushMetadataSafeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            List<LiveStream> targets;
            Dictionary<Guid, long> startTicks;
            lock (_lock)
            {
                targets = _streams.Values.Where(s => s.EncoderHandle != 0 && s.Settings.SendMetadata).ToList();
                // Copied under the lock so the dictionary can be read after the lock is released,
                // while the player event loop keeps writing to it.
                startTicks = new Dictionary<Guid, long>(_playerStartTicks);
            }

            if (targets.Count == 0)
            {
                return;
            }

            var players = await _playerManager.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var playingPlayers = players.Where(p => p.State == PlaybackState.Playing && !string.IsNullOrWhiteSpace(p.CurrentTrack))
                .Select(p => (PlayerId: p.Id, StartTick: startTicks.GetValueOrDefault(p.Id), Track: p.CurrentTrack!)).ToList();
            foreach (var live in targets)
            {
                var routes = await _matrixRouter.GetZoneRoutesAsync(live.Zone.Id, cancellationToken).ConfigureAwait(false);
                var title = StreamMetadataSelector.PickTitle(routes, playingPlayers, StationNameOf(live));
                // Comparing with the last delivered title avoids a native call on every player
                // event when the title did not change.
                if (title == live.LastTitle)
                {
                    continue;
                }

                // Claim the encoder so that teardown defers its free until the call
                // below has returned.
                lock (_lock)
                {
                    // Re-checked under the lock because the zone may have changed during the
                    // awaits above. A zone busy with a cast retry is skipped, and the title is
                    // retried on the next state change.
                    if (!_streams.TryGetValue(live.Zone.Id, out var current) || !ReferenceEquals(current, live)
                        || live.EncoderHandle == 0 || live.CastAttemptInFlight)
                    {
                        continue;
                    }

                    live.CastAttemptInFlight = true;
                }

                var pushed = false;
                try
                {
                    var isOgg = live.Settings.Codec == StreamCodec.Opus;
                    pushed = BassEncAot.CastSetTitle(
                        live.EncoderHandle, BassEncAot.EncodeTitle(title, isOgg), null);

                    _logger.LogDebug(
                        "Stream zone '{Name}': CastSetTitle(handle={Handle}, ogg={Ogg}) -> {Pushed}, bassError={Error}, title='{Title}'",
                        live.Zone.Name, live.EncoderHandle, isOgg, pushed, Bass.LastError, title);
                }
                finally
                {
                    lock (_lock)
                    {
                        live.CastAttemptInFlight = false;
                        if (live.FreeDeferred)
                        {
                            live.FreeDeferred = false;
                            FreeChainHandles(live);
                        }
                        else if (pushed)
                        {
                            // Only a delivered title is recorded; a failed push is retried
                            // on the next state change.
                            live.LastTitle = title;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // host shutdown
        }
        catch (DllNotFoundException)
        {
            // no plugins: the chain cannot run anyway
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stream metadata push failed");
        }
    }

    /// <summary>
    /// Reports rebuilt stream zones to the callback set by <see cref="SetChainRebuiltCallback"/>.
    /// Runs after <see cref="_lock"/> is released.
    /// </summary>
    private async Task NotifyChainsRebuiltAsync(List<Guid> zoneIds)
    {
        // Read once so a callback set concurrently cannot turn null between the check and the
        // call.
        var onChainRebuilt = _onChainRebuilt;
        if (zoneIds.Count == 0 || onChainRebuilt is null)
        {
            return;
        }

        foreach (var zoneId in zoneIds)
        {
            try
            {
                await onChainRebuilt(zoneId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stream zone {ZoneId} post-build hook failed", zoneId);
            }
        }
    }

    private static StreamZoneStatusChangedEvent StatusEvent(LiveStream live, string? error = null)
    {
        var state = live.Zone.StreamState;
        // Stopped and Streaming always clear the error. Other states keep the previous error when
        // none is passed, so a listener count update does not erase a reconnect message.
        if (state is StreamState.Offline or StreamState.OnAir)
        {
            live.Zone.StreamError = null;
        }
        else if (error is not null)
        {
            live.Zone.StreamError = error;
        }

        return new StreamZoneStatusChangedEvent
        {
            ZoneId = live.Zone.Id,
            State = live.Zone.StreamState,
            ListenerCount = live.Listeners,
            Error = live.Zone.StreamError
        };
    }

    private void PublishAll(List<StreamZoneStatusChangedEvent> events)
    {
        foreach (var evt in events)
        {
            _eventPublisher.PublishAsync(evt);
        }
    }

    /// <summary>
    /// Per-zone runtime state.  Handles are only mutated under <see cref="_lock"/>;
    /// <see cref="Listeners"/> is additionally touched from the server thread (Interlocked only).
    /// </summary>
    private sealed class LiveStream
    {
        public required Zone Zone { get; init; }

        /// <summary>The zone's configuration at chain build (see <see cref="StreamZoneSettingsSnapshot"/>).</summary>
        public required StreamZoneSettingsSnapshot Snapshot { get; init; }

        public StreamZoneSettings Settings => Snapshot.Settings;

        public int MixerHandle;

        public int EncoderHandle;

        public int Listeners;

        /// <summary>
        /// Keeps the native callback alive for the chain's lifetime: BASS calls it again
        /// whenever a listener connects or disconnects.  See <see cref="EncodeClientProc"/>.
        /// </summary>
        public EncodeClientProc? ClientProc;

        public EncodeNotifyProc? NotifyProc;

        public int RetryDelaySeconds = InitialRetrySeconds;

        public Timer? RetryTimer;

        public readonly object TimerLock = new();

        public string? LastTitle;

        public bool Disposed;

        /// <summary>A call on the encoder is running outside the lock; teardown must not free the encoder under it.</summary>
        public bool CastAttemptInFlight;

        /// <summary>Teardown ran while <see cref="CastAttemptInFlight"/> - the running call's thread frees the handles.</summary>
        public bool FreeDeferred;
    }

    /// <summary>The configuration that was active when the chain last built.</summary>
    private sealed record StreamZoneSettingsSnapshot(string Name, StreamZoneSettings Settings, string Fingerprint)
    {
        public static StreamZoneSettingsSnapshot Of(ZoneDefinition def)
        {
            // FingerprintOf uses the uncloned settings. The fingerprint matches the clone only as
            // long as both serialize the same.
            return new StreamZoneSettingsSnapshot(def.Name, def.StreamSettings!.Clone(),
                FingerprintOf(def.Name, def.StreamSettings));
        }

        public static string FingerprintOf(string name, StreamZoneSettings settings)
        {
            return name + "\n" + JsonSerializer.Serialize(settings, ObmeniaJsonContext.Default.StreamZoneSettings);
        }
    }
}
