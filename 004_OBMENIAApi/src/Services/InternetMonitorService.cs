/*
 * Keeps a current internet-reachability flag by repeatedly trying TCP connections to a small set
 * of host:port targets and publishing an event only when the result flips. The hosted loop probes,
 * then waits up to CheckInterval. OS network availability and address change events release a
 * one-slot semaphore that cuts the wait short, so a re-probe follows a network change quickly.
 * Each probe races all targets concurrently under a shared timeout, and the first successful
 * connect decides online. IsOnline reads two volatile fields written by the loop and stays null
 * until the first probe finishes.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Services;

/// <summary>
/// Periodically probes the internet (TCP connect to well-known public resolvers)
/// and publishes <see cref="InternetStatusChangedEvent"/> only when the reachability
/// status changes. Probes are socket connects, not ICMP ping, because ICMP can be
/// blocked on some networks.
/// </summary>
public sealed class InternetMonitorService : BackgroundService, IInternetMonitor
{
    private static readonly (string Host, int Port)[] ProbeTargets =
    {
        ("1.1.1.1", 53),
        ("8.8.8.8", 53),
        ("9.9.9.9", 53),
    };

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Targets actually probed: either parsed from settings or the built-in ProbeTargets array.
    /// </summary>
    private readonly (string Host, int Port)[] probeTargets;
    private readonly IEventPublisher eventPublisher;
    private readonly ILogger<InternetMonitorService> logger;
    /// <summary>
    /// Has a maximum count of 1, so any number of network events before the next wait collapse into
    /// a single early re-check.
    /// </summary>
    private readonly SemaphoreSlim _immediateCheckSignal;
    /// <summary>
    /// Written only by the background loop and read by IsOnline from other threads; false until the
    /// first probe has finished.
    /// </summary>
    private volatile bool _hasResult;
    private volatile bool _isOnline;

    public InternetMonitorService(IEventPublisher eventPublisher, ILogger<InternetMonitorService> logger, AppSettings settings)
    {
        // AppSettings.InternetProbeTargets ("host:port,host:port") replaces the built-in targets.
        probeTargets = settings.InternetProbeTargets is { Length: > 0 } configured
            ? configured.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(t => (t[..t.LastIndexOf(':')], int.Parse(t[(t.LastIndexOf(':') + 1)..]))).ToArray()
            : ProbeTargets;
        this.eventPublisher = eventPublisher;
        this.logger = logger;
        _immediateCheckSignal = new SemaphoreSlim(0, 1);
    }

    /// <summary>
    /// Null means no probe has completed yet, which is different from a known offline result.
    /// </summary>
    public bool? IsOnline => _hasResult ? _isOnline : null;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation(
            "[InternetMonitor] Service started - probing internet reachability every {Interval}s",
            CheckInterval.TotalSeconds);

        // Handlers are attached only while the loop runs and removed in the finally block, so they
        // never release the semaphore after the service stops.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A failed check is logged and the loop carries on; the state fields keep
                    // their last value.
                    await CheckAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "[InternetMonitor] Error during reachability probe");
                }

                try
                {
                    // Returns on whichever comes first: the 20-second interval, a network-change
                    // signal, or host shutdown. A timeout and a signal both lead to the next
                    // check.
                    await _immediateCheckSignal.WaitAsync(CheckInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Host is stopping.
                    return;
                }
            }
        }
        finally
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            logger.LogInformation("[InternetMonitor] Service stopped");
        }
    }

    public override void Dispose()
    {
        _immediateCheckSignal.Dispose();
        base.Dispose();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => SignalImmediateCheck();

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => SignalImmediateCheck();

    private void SignalImmediateCheck()
    {
        // Release past the maximum count of 1 would throw SemaphoreFullException, so the slot is
        // released only when it is empty.
        if (_immediateCheckSignal.CurrentCount == 0)
        {
            _immediateCheckSignal.Release();
        }
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        var isOnline = await ProbeAsync(cancellationToken);
        // The first completed probe always counts as a change, so subscribers always get an
        // initial status event, online or offline.
        var changed = !_hasResult || isOnline != _isOnline;
        // The value is written before _hasResult, so a reader that sees _hasResult set also sees
        // this probe's value.
        _isOnline = isOnline;
        _hasResult = true;

        if (changed)
        {
            logger.LogInformation(
                "[InternetMonitor] Internet reachability is now {State}",
                isOnline ? "ONLINE" : "OFFLINE");
            await eventPublisher.PublishAsync(new InternetStatusChangedEvent { IsOnline = isOnline }, cancellationToken);
        }
    }

    /// <summary>
    /// Connects to all well-known public resolvers concurrently. Any success proves
    /// connectivity; failures are expected while offline, so they're swallowed rather
    /// than logged.
    /// </summary>
    private async Task<bool> ProbeAsync(CancellationToken cancellationToken)
    {
        // The linked source ends the probe either on service shutdown or after ProbeTimeout, so
        // one probe takes at most about 3 seconds.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCts.CancelAfter(ProbeTimeout);

        var tasks = new List<Task<bool>>(probeTargets.Length);
        foreach (var (host, port) in probeTargets)
        {
            tasks.Add(TryConnectAsync(host, port, linkedCts.Token));
        }

        try
        {
            // Tasks are taken in completion order; failures are removed one by one until a success
            // returns or the list empties.
            while (tasks.Count > 0)
            {
                var done = await Task.WhenAny(tasks);
                tasks.Remove(done);
                if (done.Result)
                {
                    linkedCts.Cancel(); // Stop remaining probes; no point waiting for them.
                    return true;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Service stopping - abandon the probe entirely.
        }

        // Reached when every target failed or timed out, or when shutdown interrupted the probe.
        return false;
    }

    private static async Task<bool> TryConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        try
        {
            // Any exception, including cancellation at the timeout, turns into false, so a probe
            // task never faults and ProbeAsync can read Result directly.
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cancellationToken);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }
}
