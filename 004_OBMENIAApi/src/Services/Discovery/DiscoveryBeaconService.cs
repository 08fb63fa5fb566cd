using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Api.Services.Discovery;

/// <summary>
/// UDP discovery responder for the native mobile client. Binds <c>0.0.0.0:port</c>, answers datagrams
/// that <see cref="DiscoveryBeaconProtocol"/> recognises as discover requests with the
/// <see cref="DiscoveryInfoResponse"/> document, and ignores everything else.
/// </summary>
public sealed class DiscoveryBeaconService(
    DiscoveryBeaconOptions options,
    DiscoveryInfoProvider info,
    TimeProvider time,
    ILogger<DiscoveryBeaconService> logger) : BackgroundService
{
    // A socket that keeps failing would have ReceiveAsync throwing at full speed forever.
    // UDP drops are normal so isolated SocketExceptions are tolerated; a sustained run that size means
    // the socket itself is unusable and discovery via UDP is dead until the API restarts, which is
    // worth saying once rather than logging forever.
    private const int MaxConsecutiveReceiveFailures = 20;
    /// <summary>
    /// Fixed pause after each failed receive, so a broken socket spins at most about 20 times a
    /// second; twenty failures in a row take roughly a second before the loop gives up.
    /// </summary>
    private static readonly TimeSpan ReceiveFailureBackoff = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of Started from running inline on the thread
    /// that calls TrySetResult, which here is the datagram loop itself.
    /// </summary>
    private readonly TaskCompletionSource _started =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes once the datagram loop is running with the socket bound (or disabled/failed),
    /// so <see cref="LocalPort"/> is safe to read without sleeping.</summary>
    public Task Started => _started.Task;

    /// <summary>The port actually bound — the configured port, or the OS-assigned one when 0 was configured.
    /// 0 while the beacon is disabled.</summary>
    public int LocalPort { get; private set; }

    /// <summary>The live receive socket, or <c>null</c> while it is not bound. Internal seam so tests
    /// can reach the socket while the loop is running.</summary>
    internal Socket? ReceiveSocket { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Enabled)
        {
            logger.LogInformation("Discovery beacon disabled (ExposeToLocalNetwork is off)");
            // Started has to complete on every exit path, disabled included, or anyone awaiting it
            // would hang.
            _started.TrySetResult();
            return;
        }

        // Bind synchronously inside ExecuteAsync so any failure is observable.
        UdpClient? udp = null;
        try
        {
            // IPv4 only, because the broadcast probes this answers are IPv4.
            udp = new UdpClient(AddressFamily.InterNetwork);
            udp.EnableBroadcast = true;
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, options.Port));
            // Reading the port back after Bind is what turns a configured port of 0 into the real
            // OS-assigned port.
            LocalPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
            ReceiveSocket = udp.Client;
            logger.LogInformation("Discovery beacon listening on UDP {Port}", LocalPort);
        }
        catch (Exception ex)
        {
            // Port in use / no matching interface: discovery simply does not bind, the host keeps running.
            logger.LogWarning(ex, "Discovery beacon could not bind UDP port {Port}; mobile discovery via UDP is unavailable",
                options.Port);
            udp?.Dispose();
            // Completes Started even when the bind fails, so waiters see LocalPort still at 0
            // instead of blocking.
            _started.TrySetResult();
            return;
        }
        // Started completes only after the bind, so LocalPort and ReceiveSocket are already set
        // when waiters resume.
        _started.TrySetResult();

        // One limiter per run of the loop, so its per-source history ends when the socket closes.
        var limiter = new DiscoveryReplyRateLimiter(time);
        int consecutiveReceiveFailures = 0;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult received;
                try
                {
                    received = await udp.ReceiveAsync(stoppingToken).ConfigureAwait(false);
                    // Any successful receive resets the count, so only an unbroken run of failures
                    // can stop the beacon.
                    consecutiveReceiveFailures = 0;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    // The peer answered an earlier reply with ICMP port unreachable, or any other transient.
                    // Keep serving: dying here would take mobile discovery down with a single stray frame,
                    // but back off and give up for real once it is clearly the whole socket that is
                    // broken rather than one bad datagram.
                    int failures = ++consecutiveReceiveFailures;
                    // The twenty-first failure in a row ends the loop, and the finally block then
                    // closes the socket.
                    if (failures > MaxConsecutiveReceiveFailures)
                    {
                        logger.LogWarning(ex,
                            "Discovery beacon stopping after {Count} consecutive receive failures; UDP discovery is unavailable",
                            consecutiveReceiveFailures);
                        return;
                    }
                    logger.LogDebug(ex, "Discovery beacon receive error; continuing");
                    try
                    {
                        await Task.Delay(ReceiveFailureBackoff, time, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    continue;
                }

                // Datagrams that are not discover requests get no reply and are never counted
                // against the rate limit.
                if (!DiscoveryBeaconProtocol.IsDiscoverRequest(received.Buffer))
                {
                    continue;
                }
                if (!limiter.TryAcquire(received.RemoteEndPoint.Address))
                {
                    logger.LogDebug("Discovery probe from {Source} rate-limited", received.RemoteEndPoint);
                    continue;
                }

                // The document is built again for each reply, so a changed setting shows up
                // without restarting the beacon.
                byte[] reply = DiscoveryBeaconProtocol.BuildReply(info.Build());
                try
                {
                    await udp.SendAsync(reply, received.RemoteEndPoint, stoppingToken).ConfigureAwait(false);
                    logger.LogDebug("Answered discovery probe from {Source}", received.RemoteEndPoint);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    // A failed send only loses that one reply; the loop goes on receiving.
                    logger.LogDebug(ex, "Discovery reply to {Source} failed", received.RemoteEndPoint);
                }
            }
        }
        finally
        {
            // ReceiveSocket is cleared before Dispose so tests never reach a socket that has
            // already been closed.
            ReceiveSocket = null;
            udp.Dispose();
            LocalPort = 0;
        }
    }
}
