/*
 * Runs one AirPlay receiver endpoint. StartAsync claims an RTSP TCP port from the shared
 * allocator, starts an RtspServer with this object as its host, and registers a Bonjour service
 * through a new advertiser. If any of that fails, the state goes to Error and a retry is scheduled
 * with a growing delay. A generation counter, bumped by StopAsync, lets in-flight start and retry
 * attempts see that they were overtaken and undo their own work. Shared fields are guarded by
 * _lock, while events and state changes are raised outside it.
 */
using Microsoft.Extensions.Logging;
using OBMENIA.AirPlay.Mdns;
using OBMENIA.AirPlay.Net;
using OBMENIA.AirPlay.Rtsp;

namespace OBMENIA.AirPlay;

/// <summary>
/// One AirPlay-1 receiver endpoint: owns the RTSP listener, the Bonjour registration and at
/// most one <see cref="AirPlaySession"/> client at a time.
/// </summary>
internal sealed class AirPlayReceiver(
    Func<IMdnsAdvertiser> advertiserFactory,
    PortAllocator rtspPorts,
    PortAllocator udpPorts,
    TimeProvider time,
    ILogger logger)
    : IAirPlayReceiver, IDisposable, IAirPlaySessionHost
{
    private readonly Lock _lock = new();
    private readonly Func<IMdnsAdvertiser> _advertiserFactory = advertiserFactory;
    private readonly PortAllocator _rtspPorts = rtspPorts;
    private readonly PortAllocator _udpPorts = udpPorts;
    private readonly TimeProvider _time = time;
    private readonly ILogger _logger = logger;

    private AirPlayEndpointOptions? _options;
    private RtspServer? _server;
    private IMdnsAdvertiser? _advertiser;
    private AirPlaySession? _active;
    /// <summary>
    /// Pseudo hardware address derived from the endpoint id in StartAsync; it stays empty until
    /// then.
    /// </summary>
    private byte[] _hw = [];
    /// <summary>RTSP TCP port currently held from the allocator; -1 = none.</summary>
    private int _rtspPort = -1;
    /// <summary>Set by StopAsync; ReleaseSession() no longer re-advertises after it.</summary>
    private bool _stopping;
    /// <summary>Idempotency flag: a second StartAsync while already started is a no-op.</summary>
    private bool _started;
    /// <summary>Bumped by every StopAsync; retry loops watch it (plus their CancellationToken).</summary>
    private int _generation;
    /// <summary>The token handed to StartAsync — retries are bounded by both it and the retry CTS.</summary>
    private CancellationToken _externalToken;
    /// <summary>Cancellation source for the current retry loop; cancelled by StopAsync.</summary>
    private CancellationTokenSource? _retryCts;

    /// <summary>Initial delay between Advertising-recovery retries.</summary>
    public const int InitialRetrySeconds = 5;
    /// <summary>Cap for the Advertising-recovery retry delay (doubles up to this).</summary>
    public const int MaxRetrySeconds = 30;

    /// <summary>
    /// Backoff for the next retry. Each ScheduleRetry doubles it up to the cap, giving delays of 5,
    /// 10, 20, 30, 30 seconds. Any successful advertise resets it to 5.
    /// </summary>
    private int _retryDelaySeconds = InitialRetrySeconds;

    public AirPlayReceiverState State { get; private set; } = AirPlayReceiverState.Stopped;
    public string? SenderName { get; private set; }
    public string? LastError { get; private set; }

    public event Action<AirPlayReceiverState, string?>? StateChanged;
    public event AirPlayPcmHandler? PcmAvailable;
    public event Action<AirPlayMetadata>? MetadataChanged;
    public event Action<byte[], string>? ArtworkChanged;
    public event Action<float>? VolumeChanged;

    /// <summary>
    /// Before StartAsync sets _options, these members fall back to the same defaults as
    /// AirPlayEndpointOptions.
    /// </summary>
    public string ServerVersion => _options?.Version ?? "105.1";
    public byte[] HardwareAddress => _hw;
    public int LatencyFrames => _options?.LatencyFrames ?? 88_200;
    public TimeSpan SessionTimeout => _options?.SessionTimeout ?? TimeSpan.FromSeconds(10);
    public PortAllocator UdpPorts => _udpPorts;
    public string? Password => _options?.Password;

    /// <summary>
    /// A second call without an intervening StopAsync is ignored, so only the first options and
    /// token take effect.
    /// </summary>
    public async Task StartAsync(AirPlayEndpointOptions options, CancellationToken cancellationToken = default)
    {
        int generation;
        lock (_lock)
        {
            if (_started)
            {
                _logger.LogWarning("AirPlay: StartAsync called while already started; ignoring");
                return;
            }
            _started = true;
            _stopping = false;
            _options = options;
            _hw = EndpointIdentity.PseudoMac(options.EndpointId);
            _externalToken = cancellationToken;
            // Snapshot of the generation. If StopAsync increments it while advertising is awaited,
            // this start gives up instead of publishing state.
            generation = _generation;
        }
        // Runs outside the lock because registration is awaited.
        var (ok, error) = await TryAdvertiseAsync(options, generation, cancellationToken).ConfigureAwait(false);
        if (IsStaleGeneration(generation)) return; // stopped concurrently
        if (ok)
        {
            _retryDelaySeconds = InitialRetrySeconds;
            SetState(AirPlayReceiverState.Advertising, null);
        }
        else
        {
            LastError = error;
            SetState(AirPlayReceiverState.Error, error);
            // Failure does not throw to the caller; the receiver retries in the background until
            // stopped or the start token is cancelled.
            ScheduleRetry(options, generation);
        }
    }

    private bool IsStaleGeneration(int generation)
    {
        lock (_lock) return _generation != generation;
    }

    private void ScheduleRetry(AirPlayEndpointOptions options, int generation)
    {
        // Linked to the token given to StartAsync, so cancelling that token also ends retries. It
        // is created before taking the lock and swapped in under it.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_externalToken);
        lock (_lock)
        {
            // Cancelling the previous source ends any earlier pending retry, so at most one retry
            // loop waits at a time.
            _retryCts?.Cancel();
            _retryCts?.Dispose();
            _retryCts = cts;
        }
        var delay = TimeSpan.FromSeconds(_retryDelaySeconds);
        _retryDelaySeconds = Math.Min(_retryDelaySeconds * 2, MaxRetrySeconds);
        // Fire-and-forget. RetryLoopAsync catches its own exceptions, so none go unobserved.
        _ = RetryLoopAsync(options, generation, delay, cts.Token);
    }

    private async Task RetryLoopAsync(AirPlayEndpointOptions options, int generation, TimeSpan delay, CancellationToken ct)
    {
        try
        {
            // The delay runs on the injected TimeProvider. Cancellation during the wait ends the
            // loop quietly.
            try { await Task.Delay(delay, _time, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (ct.IsCancellationRequested) return;
            // Uses the original generation, so a StopAsync that happened meanwhile makes
            // TryAdvertiseAsync discard what it built.
            var (ok, error) = await TryAdvertiseAsync(options, generation, ct).ConfigureAwait(false);
            if (IsStaleGeneration(generation)) return;
            if (ok)
            {
                _retryDelaySeconds = InitialRetrySeconds;
                SetState(AirPlayReceiverState.Advertising, null);
                return;
            }
            LastError = error;
            SetState(AirPlayReceiverState.Error, error);
            ScheduleRetry(options, generation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AirPlay: retry loop faulted unexpectedly");
        }
    }

    /// <summary>Claims an RTSP port, binds the listener, registers and, on success, publishes it.</summary>
    private async Task<(bool Ok, string? Error)> TryAdvertiseAsync(
        AirPlayEndpointOptions options, int generation, CancellationToken ct)
    {
        // A negative result means every port in the range is taken.
        var rtspPort = _rtspPorts.Acquire(System.Net.Sockets.ProtocolType.Tcp);
        if (rtspPort < 0) return (false, "No free RTSP port in range");

        RtspServer server;
        try
        {
            // The listener is bound before mDNS registration, so the advertised port already
            // accepts connections when senders see it.
            server = new RtspServer(this, _time, _logger);
            server.Start(rtspPort);
        }
        catch (System.Net.Sockets.SocketException)
        {
            _rtspPorts.Release(rtspPort);
            return (false, $"Port {rtspPort} unavailable");
        }

        // A fresh advertiser is created per attempt, so a failed attempt's advertiser is never
        // reused.
        var advertiser = _advertiserFactory();
        try
        {
            await advertiser.RegisterAsync(
                EndpointIdentity.InstanceName(options.EndpointId, options.Name),
                rtspPort,
                RaopTxtRecord.Build(options.Version, options.Model, !string.IsNullOrEmpty(options.Password)),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Rolls back in reverse order, stopping the listener and then returning the port, so a
            // failed attempt holds nothing.
            await server.StopAsync().ConfigureAwait(false);
            _rtspPorts.Release(rtspPort);
            return (false, ex.Message);
        }

        bool stale;
        // Resources are published only if the generation is unchanged. Otherwise StopAsync ran
        // during the awaits and never saw them, so this method tears them down itself.
        lock (_lock)
        {
            stale = _generation != generation;
            if (!stale)
            {
                _server = server;
                _advertiser = advertiser;
                _rtspPort = rtspPort;
            }
        }
        if (stale)
        {
            await advertiser.DeregisterAsync().ConfigureAwait(false);
            await server.StopAsync().ConfigureAwait(false);
            _rtspPorts.Release(rtspPort);
            return (false, "stopped");
        }
        return (true, null);
    }

    /// <summary>
    /// Fields are snapshotted and cleared under the lock, and the teardown awaits happen outside
    /// it. The port is released last, after the listener has stopped, so it is not handed out while
    /// still bound.
    /// </summary>
    public async Task StopAsync()
    {
        IMdnsAdvertiser? advertiser;
        int rtspPort;
        RtspServer? server;
        lock (_lock)
        {
            _stopping = true;
            _started = false;
            _generation++;
            _retryCts?.Cancel();
            _retryCts?.Dispose();
            _retryCts = null;
            server = _server;
            advertiser = _advertiser;
            rtspPort = _rtspPort;
            _server = null;
            _advertiser = null;
            _rtspPort = -1;
            // Clearing the slot makes any later ReleaseSession from the old session a no-op,
            // because of the reference check there.
            _active = null;
            SenderName = null;
        }
        if (server is not null) await server.StopAsync().ConfigureAwait(false);
        if (advertiser is not null) await advertiser.DeregisterAsync().ConfigureAwait(false);
        if (rtspPort >= 0) _rtspPorts.Release(rtspPort);
        LastError = null;
        SetState(AirPlayReceiverState.Stopped, null);
    }

    public bool TryClaimSession(AirPlaySession session)
    {
        lock (_lock)
        {
            // Only one session can hold the receiver; another claimant gets false until the
            // current one is released.
            if (_active is not null) return false;
            _active = session;
            return true;
        }
    }

    public void ReleaseSession(AirPlaySession session, string reason)
    {
        bool restart;
        lock (_lock)
        {
            // A session that is not the active one, such as a rejected or already-replaced
            // session, cannot clear the slot.
            if (!ReferenceEquals(_active, session)) return;
            _active = null;
            SenderName = null;
            restart = !_stopping;
        }
        // Only the reported state changes here. The listener and Bonjour registration stay up
        // throughout the session.
        if (restart) SetState(AirPlayReceiverState.Advertising, reason);
    }

    public void OnSessionStarted(string senderName)
    {
        SenderName = senderName;
        SetState(AirPlayReceiverState.Connected, senderName);
    }

    /// <summary>
    /// Handled apart from RaiseEvent because the payload is a ReadOnlySpan, which Action&lt;T&gt;
    /// cannot carry.
    /// </summary>
    public void OnPcm(ReadOnlySpan<byte> pcm)
    {
        var handler = PcmAvailable;
        if (handler is null) return;
        try { handler(pcm); } catch (Exception ex) { _logger.LogDebug(ex, "AirPlay: PcmAvailable handler threw"); }
    }

    public void OnMetadata(AirPlayMetadata metadata) =>
        RaiseEvent(MetadataChanged, metadata, nameof(MetadataChanged));

    /// <summary>
    /// Takes two arguments, so it does not fit the single-argument RaiseEvent helper.
    /// </summary>
    public void OnArtwork(byte[] bytes, string mime)
    {
        var handler = ArtworkChanged;
        if (handler is null) return;
        try { handler(bytes, mime); } catch (Exception ex) { _logger.LogDebug(ex, "AirPlay: ArtworkChanged handler threw"); }
    }

    public void OnVolume(float db) => RaiseEvent(VolumeChanged, db, nameof(VolumeChanged));

    /// <summary>
    /// Handler exceptions are logged at debug level and swallowed, so subscriber errors do not
    /// break the session callbacks that raise them.
    /// </summary>
    private void RaiseEvent<T>(Action<T>? handler, T arg, string name)
    {
        if (handler is null) return;
        try { handler(arg); } catch (Exception ex) { _logger.LogDebug(ex, "AirPlay: {Event} handler threw", name); }
    }

    /// <summary>
    /// State is assigned before handlers run, so a handler reading State sees the new value.
    /// </summary>
    private void SetState(AirPlayReceiverState state, string? detail)
    {
        _logger.LogInformation("AirPlay endpoint '{Name}': {State}{Detail}",
            _options?.Name, state, detail is null ? string.Empty : " — " + detail);
        State = state;
        var handler = StateChanged;
        if (handler is null) return;
        try { handler(state, detail); } catch (Exception ex) { _logger.LogDebug(ex, "AirPlay: StateChanged handler threw"); }
    }

    /// <summary>
    /// Marks stopping and cancels retries first, then blocks synchronously on StopAsync for the
    /// full teardown.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _stopping = true;
            _retryCts?.Cancel();
            _retryCts?.Dispose();
            _retryCts = null;
        }
        StopAsync().GetAwaiter().GetResult();
    }
}
