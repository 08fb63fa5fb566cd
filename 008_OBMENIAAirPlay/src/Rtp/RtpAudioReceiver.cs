using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace OBMENIA.AirPlay.Rtp;

/// <summary>
/// Runs receive loops on the three RAOP UDP sockets (audio/control/timing) and raises
/// <see cref="AudioPacket"/> for audio datagrams (payload type 96) and for retransmit replies on
/// the control port (payload type 86), which carry the original audio datagram behind a 4-byte
/// prefix. Timing datagrams are absorbed; every inbound datagram refreshes the traffic timestamp.
/// </summary>
sealed class RtpAudioReceiver : IDisposable
{
    readonly Socket _audio;
    readonly Socket _control;
    readonly Socket _timing;
    readonly IPEndPoint _remoteControl;
    readonly IPEndPoint _remoteTiming;
    readonly TimeProvider _time;
    readonly ILogger _logger;
    readonly CancellationTokenSource _cts = new();

    public delegate void AudioHandler(ushort seq, uint timestamp, ReadOnlySpan<byte> payload);

    public event AudioHandler? AudioPacket;

    long _lastTraffic; // timestamp of the last inbound datagram on any RAOP port

    int _retransmitSeq;

    public RtpAudioReceiver(Socket audio, Socket control, Socket timing,
        IPEndPoint remoteControl, IPEndPoint remoteTiming, TimeProvider time, ILogger logger)
    {
        _audio = audio;
        _control = control;
        _timing = timing;
        _remoteControl = remoteControl;
        _remoteTiming = remoteTiming;
        _time = time;
        _logger = logger;
        _lastTraffic = time.GetTimestamp();
    }

    public int AudioPort => ((IPEndPoint)_audio.LocalEndPoint!).Port;

    public int ControlPort => ((IPEndPoint)_control.LocalEndPoint!).Port;

    public int TimingPort => ((IPEndPoint)_timing.LocalEndPoint!).Port;

    public long LastTrafficTimestamp => Volatile.Read(ref _lastTraffic);

    public void Start()
    {
        // Each socket gets its own loop, so slow handling on one port does not hold back the
        // others.
        _ = Task.Run(() => LoopAsync(_audio, OnAudio));

        _ = Task.Run(() => LoopAsync(_control, OnControl));

        _ = Task.Run(() => LoopAsync(_timing, OnTiming));
    }

    async Task LoopAsync(Socket s, Action<byte[], int> handle)
    {
        // Each loop reuses one buffer. Handlers get a span over it and must copy out anything they
        // keep before the next receive.
        var buf = new byte[2048];

        var ct = _cts.Token;

        var ep = new IPEndPoint(IPAddress.Any, 0);

        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult r;

            try
            {
                // Any failure, including cancellation or a disposed socket, ends this loop for
                // good; it is not restarted.
                r = await s.ReceiveFromAsync(buf, SocketFlags.None, ep, ct).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            // Zero-length datagrams are ignored and do not count as traffic.
            if (r.ReceivedBytes > 0)
            {
                Volatile.Write(ref _lastTraffic, _time.GetTimestamp());
                handle(buf, r.ReceivedBytes);
            }
        }
    }

    void OnAudio(byte[] buf, int n)
    {
        // 12 bytes is the fixed RTP header; anything shorter has no payload to pass on.
        if (n < 12 || RtpPacket.PayloadType(buf.AsSpan(0, n)) != RtpPacket.PtAudio)
        {
            return;
        }

        var p = buf.AsSpan(0, n);

        AudioPacket?.Invoke(RtpPacket.Seq(p), RtpPacket.Timestamp(p), p[12..]);
    }

    void OnControl(byte[] buf, int n)
    {
        // 16 bytes is the 4-byte prefix plus a 12-byte embedded RTP header, so the slices below
        // stay in range.
        if (RtpPacket.PayloadType(buf.AsSpan(0, n)) != RtpPacket.PtRetransmitReply || n < 16)
        {
            return;
        }

        // Response format: 4-byte header then an embedded original audio datagram. Reuse the audio
        // path: drop the 4-byte prefix and treat the remainder as a fresh RTP packet.
        var p = buf.AsSpan(4, n - 4);

        AudioPacket?.Invoke(RtpPacket.Seq(p), RtpPacket.Timestamp(p), p[12..]);
    }

    // Timing datagrams are not answered; the receive loop still records them as traffic.
    static void OnTiming(byte[] buf, int n)
    {
    }

    /// <summary>
    /// Requests a retransmit of the contiguous range [first, first+count) on the control port,
    /// tagged with its own RTP sequence number per the protocol.
    /// </summary>
    public void SendRetransmitRequest(ushort firstMissing, ushort count)
    {
        // Wraps to 16 bits; many threads may call this at once, so Interlocked keeps the sequence
        // numbers unique.
        var seq = (ushort)Interlocked.Increment(ref _retransmitSeq);

        try
        {
            // Send errors are logged and swallowed; a lost request is retried later through the
            // buffer's gap bookkeeping.
            _control.SendTo(RtpPacket.BuildRetransmitRequest(seq, firstMissing, count), _remoteControl);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AirPlay: retransmit request send failed");
        }
    }

    public void SendTimingRequest()
    {
        try
        {
            _timing.SendTo(RtpPacket.BuildTimingRequest(RtpPacket.ToNtp(_time.GetUtcNow())), _remoteTiming);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AirPlay: timing request send failed");
        }
    }

    public void Dispose()
    {
        // Cancel first so that the loops end cleanly before their sockets are disposed under them.
        _cts.Cancel();

        _audio.Dispose();

        _control.Dispose();

        _timing.Dispose();

        _cts.Dispose();
    }
}
