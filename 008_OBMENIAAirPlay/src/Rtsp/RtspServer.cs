using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>
/// The receiver's RTSP listener: every accepted connection runs as its own
/// <see cref="AirPlaySession"/> until the sender closes it or the server stops.
/// </summary>
internal sealed class RtspServer(IAirPlaySessionHost host, TimeProvider time, ILogger logger)
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _lock = new();
    private readonly HashSet<Task> _sessions = [];
    private TcpListener? _listener;
    private Task? _acceptLoop;

    /// <summary>Binds and listens at once, so a taken port surfaces here as a SocketException.</summary>
    public void Start(int port)
    {
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        _listener = listener;
        _acceptLoop = AcceptLoopAsync(listener, _cts.Token);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            logger.LogDebug("AirPlay: RTSP connection from {Remote}", client.Client.RemoteEndPoint);
            var session = Task.Run(() => new AirPlaySession(client, host, time, logger).RunAsync(ct), CancellationToken.None);
            using (_lock.EnterScope())
                _sessions.Add(session);
            _ = session.ContinueWith(done =>
            {
                using (_lock.EnterScope())
                    _sessions.Remove(done);
            }, TaskScheduler.Default);
        }
    }

    /// <summary>Stops accepting and ends every open session.</summary>
    public async Task StopAsync()
    {
        _cts.Cancel();
        _listener?.Stop();
        if (_acceptLoop is not null)
            await _acceptLoop.ConfigureAwait(false);

        Task[] sessions;
        using (_lock.EnterScope())
            sessions = [.. _sessions];
        await Task.WhenAll(sessions).ConfigureAwait(false);
    }
}
