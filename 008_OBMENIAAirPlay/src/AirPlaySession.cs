/*
 * Serves one sender connection: RunAsync reads RTSP requests from the TCP stream into a growing
 * buffer, Handle dispatches each by method, and each reply is written before the next request is
 * parsed. ANNOUNCE claims the receiver through the host and installs the ALAC decoder and optional
 * AES cipher. SETUP binds three UDP sockets into an RtpAudioReceiver whose packets OnAudioPacket
 * decrypts, decodes and queues in a JitterBuffer. RECORD then starts two timer loops: the pump
 * hands PCM to the host at wall-clock pace, and the watchdog sends timing requests and ends an
 * idle session. SETUP before ANNOUNCE, or RECORD before SETUP, gets 455, and the ways a session
 * ends all funnel into EndAsync, whose cleanup runs once.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using OBMENIA.AirPlay.Codec;
using OBMENIA.AirPlay.Crypto;
using OBMENIA.AirPlay.Metadata;
using OBMENIA.AirPlay.Net;
using OBMENIA.AirPlay.Rtp;
using OBMENIA.AirPlay.Rtsp;
using Microsoft.Extensions.Logging;

namespace OBMENIA.AirPlay;

/// <summary>
/// One RAOP sender session: drains the RTSP connection, runs the audio receiver, and feeds
/// decoded PCM to the host. Everything the sender controls — the ALAC parameters, the AES key and
/// IV — arrives in the ANNOUNCE body, so nothing about decoding is guessed.
/// </summary>
internal sealed class AirPlaySession : IAsyncDisposable
{
    /// <summary>
    /// Converts elapsed seconds into due frames in PumpAsync.
    /// </summary>
    private const int SampleRate = 44100;
    private const int InitialRtspBufferBytes = 16 * 1024;
    /// <summary>
    /// The RTSP read buffer starts at 16 KB and doubles each time it fills: 16, 32, 64 … 2048 KB. A
    /// request still incomplete at 2048 KB throws, which ends the connection.
    /// </summary>
    private const int MaxRtspBufferBytes = 2048 * 1024;
    /// <summary>
    /// Used for every frame-to-byte conversion between the decoder, the jitter buffer and the host.
    /// </summary>
    private const int BytesPerFrame = 4;
    private const int PumpIntervalMs = 20;
    /// <summary>
    /// Caps one pump read: 8820 frames at 44100 per second is 0.2 s, ten 20 ms intervals, so a late
    /// tick catches up by at most that much.
    /// </summary>
    private const int MaxFramesPerTick = 8820;
    /// <summary>
    /// Sent as the Public header of every OPTIONS reply.
    /// </summary>
    private const string PublicMethods = "ANNOUNCE, SETUP, RECORD, PAUSE, FLUSH, TEARDOWN, OPTIONS, GET_PARAMETER, SET_PARAMETER, POST, GET";

    public string? SenderName { get; private set; }

    private readonly TcpClient _client;
    private readonly IAirPlaySessionHost _host;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards only the _ended check-and-set in EndAsync, so cleanup runs once even when the
    /// watchdog and the RTSP loop end the session at the same time.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Serialises codec and cipher installation in HandleAnnounce with packet decoding in
    /// OnAudioPacket, which the UDP receiver invokes.
    /// </summary>
    private readonly Lock _decodeLock = new();
    /// <summary>
    /// True once the host accepted this session as its active one; it decides whether a handler
    /// error ends the session and whether EndAsync releases the claim.
    /// </summary>
    private bool _claimed;
    private bool _ended;
    /// <summary>Set by a handler whose reply must be written before the session ends.</summary>
    private string? _pendingEndReason;

    /// <summary>
    /// Makes RECORD start the loops and notify the host only the first time.
    /// </summary>
    private bool _recording;
    /// <summary>
    /// Created on the first challenge and reused for every later challenge and verification in this
    /// session.
    /// </summary>
    private string? _nonce;
    /// <summary>
    /// Once one request authenticates, later requests skip the check.
    /// </summary>
    private bool _authorized;

    private SdpAnnounce? _sdp;
    private AlacDecoder? _decoder;
    private Aes? _aes;
    private byte[]? _iv;
    private RtpAudioReceiver? _rtp;
    private JitterBuffer? _jitter;
    private PeriodicTimer? _pumpTimer;
    private PeriodicTimer? _watchdogTimer;
    private Task? _pumpTask;
    private Task? _watchdogTask;
    /// <summary>
    /// Stays 0 until RECORD; EndAsync reads 0 as never recorded and logs a duration of zero.
    /// </summary>
    private long _recordStartedAt;
    /// <summary>How often the watchdog sends a timing request and checks for traffic.</summary>
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// _p1, _p2 and _p3 hold ports acquired in HandleSetup and bound in that order to the audio,
    /// control and timing sockets. -1 means none held, and EndAsync resets each to -1 after
    /// releasing it.
    /// </summary>
    private int _p1 = -1;
    private int _p2 = -1;
    private int _p3 = -1;

    /// <summary>
    /// Each packet is copied here so it can be decrypted in place, since the incoming payload is a
    /// read-only span.
    /// </summary>
    private readonly byte[] _packetScratch = new byte[4096];
    /// <summary>
    /// Holds one decoded packet; HandleAnnounce enlarges it when an announced frame length needs
    /// more, and it never shrinks.
    /// </summary>
    private byte[] _pcmScratch = new byte[352 * 4 * 4];

    public AirPlaySession(TcpClient client, IAirPlaySessionHost host, TimeProvider time, ILogger logger)
    {
        _client = client;
        _host = host;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Reads until the peer closes the stream, either token is cancelled or an error occurs; every
    /// exit runs EndAsync in finally, which does nothing if a handler already ended the session.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Linking in _cts lets EndAsync, called from any task, also cancel a pending read.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        try
        {
            var stream = _client.GetStream();
            // The local address signs Apple-Challenge; the remote address sets the UDP endpoints
            // and appears in logs.
            var local = ((IPEndPoint)_client.Client.LocalEndPoint!).Address;
            var remote = ((IPEndPoint)_client.Client.RemoteEndPoint!).Address;

            var buffer = new byte[InitialRtspBufferBytes];
            var filled = 0;
            while (!linked.IsCancellationRequested)
            {
                // The buffer grows only when completely full, so a partial request just waits for
                // more bytes.
                if (filled == buffer.Length)
                {
                    if (buffer.Length >= MaxRtspBufferBytes)
                        throw new FormatException($"RTSP request exceeds {MaxRtspBufferBytes / 1024} KB");
                    Array.Resize(ref buffer, Math.Min(buffer.Length * 2, MaxRtspBufferBytes));
                }

                var n = await stream.ReadAsync(buffer.AsMemory(filled), linked.Token).ConfigureAwait(false);
                // A zero-byte read means the peer closed the stream.
                if (n == 0)
                    break;
                filled += n;

                // One read can hold several requests; each complete one is handled in turn, and
                // when TryParse fails the partial bytes stay for the next read.
                while (RtspParser.TryParse(buffer.AsSpan(0, filled), out var request, out var consumed))
                {
                    var response = Handle(request, local, remote);
                    await stream.WriteAsync(response.ToBytes(request.CSeq, _host.ServerVersion), linked.Token).ConfigureAwait(false);
                    // Handlers that end the session only set _pendingEndReason, so their reply
                    // still goes out first; EndAsync cancels _cts, so the outer loop exits after
                    // this break.
                    if (_pendingEndReason is not null)
                    {
                        await EndAsync(_pendingEndReason).ConfigureAwait(false);
                        break;
                    }

                    // Shifts the unparsed tail to the front: with filled 300 and consumed 120,
                    // bytes 120..299 move to 0..179 and filled becomes 180.
                    buffer.AsSpan(consumed, filled - consumed).CopyTo(buffer);
                    filled -= consumed;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "AirPlay: RTSP connection error (session will end)");
        }
        finally
        {
            await EndAsync("connection closed").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Authenticates, dispatches and turns handler exceptions into 400 replies, so RunAsync always
    /// has a reply to write.
    /// </summary>
    internal RtspResponse Handle(RtspRequest req, IPAddress local, IPAddress remote)
    {
        var password = _host.Password;
        // Digest authentication applies only when the host has a non-empty password; with none,
        // every request passes.
        if (!_authorized && !string.IsNullOrEmpty(password))
        {
            _nonce ??= RtspDigestAuthenticator.NewNonce();
            if (!RtspDigestAuthenticator.Verify(req.Header("Authorization"), req.Method, password, _nonce))
            {
                _logger.LogDebug("AirPlay: challenging {Method} from {Remote}", req.Method, remote);
                // The sender is expected to retry with an Authorization header built from this
                // nonce.
                return RtspResponse.Status(401, "Unauthorized")
                    .With("WWW-Authenticate", RtspDigestAuthenticator.BuildChallenge(_nonce));
            }
            _authorized = true;
        }

        try
        {
            switch (req.Method)
            {
                case "OPTIONS": return HandleOptions(req, local);
                case "ANNOUNCE": return HandleAnnounce(req, remote);
                case "SETUP": return HandleSetup(req, remote);
                case "RECORD": return HandleRecord();
                case "FLUSH":
                case "PAUSE": return HandleFlush();
                case "TEARDOWN": return HandleTeardown();
                case "SET_PARAMETER": return HandleSetParameter(req);
                case "GET_PARAMETER": return HandleGetParameter(req);
                // POST is acknowledged without action and GET always gets 404.
                case "POST": return RtspResponse.Ok();
                case "GET": return RtspResponse.Status(404, "Not Found");
                default: return HandleUnknown(req);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AirPlay: malformed {Method} request — replying 400", req.Method);
            // A failure before ANNOUNCE claimed the receiver leaves the connection open; after the
            // claim, the session ends once the 400 is written.
            if (_claimed)
                _pendingEndReason = "bad request";
            return RtspResponse.Status(400, "Bad Request");
        }
    }

    private RtspResponse HandleUnknown(RtspRequest req)
    {
        _logger.LogInformation("AirPlay: unsupported RTSP method {Method} — replying 501", req.Method);
        return RtspResponse.Status(501, "Not Implemented");
    }

    private RtspResponse HandleOptions(RtspRequest req, IPAddress local)
    {
        var response = RtspResponse.Ok().With("Public", PublicMethods);

        // Senders that send a challenge expect it signed before they accept the receiver.
        var challenge = req.Header("Apple-Challenge");
        if (!string.IsNullOrWhiteSpace(challenge))
            response.With("Apple-Response", RaopCrypto.SignChallenge(challenge, local, _host.HardwareAddress));

        return response;
    }

    private RtspResponse HandleAnnounce(RtspRequest req, IPAddress remote)
    {
        // Only the first ANNOUNCE claims; a repeat on the same connection keeps the claim and just
        // reinstalls the codec.
        if (!_claimed)
        {
            if (!_host.TryClaimSession(this))
            {
                _logger.LogInformation("AirPlay: rejected ANNOUNCE from {Remote} — receiver already has a session (453)", remote);
                // Another session holds the receiver; the 453 reply leaves this connection open.
                return RtspResponse.Status(453, "Not Enough Bandwidth");
            }
            _claimed = true;
        }

        // Parsed outside the lock; a malformed body throws here, and Handle replies 400.
        var sdp = SdpAnnounce.Parse(System.Text.Encoding.UTF8.GetString(req.Body));
        _sdp = sdp;

        // Hold the decode lock while installing the codec. OnAudioPacket takes the same lock, so a
        // packet that arrives during a mid-session ALAC cookie change decodes against the new codec
        // rather than racing it from the UDP receive loop.
        using (_decodeLock.EnterScope())
        {
            if (sdp.IsEncrypted)
            {
                // The RSA-wrapped key is unwrapped into a CBC cipher without padding, and the
                // previous cipher is disposed under the lock, so OnAudioPacket cannot be in the
                // middle of using it.
                var key = RaopCrypto.UnwrapAesKey(sdp.RsaAesKey!);
                var aes = Aes.Create();
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                _aes?.Dispose();
                _aes = aes;
                _iv = sdp.AesIv;
            }

            _decoder = new AlacDecoder(sdp.Alac);
            // A FrameLength of 4096 gives 4096 × 4 × 2 = 32768 bytes.
            var bytesNeeded = (int)sdp.Alac.FrameLength * BytesPerFrame * 2;
            if (_pcmScratch.Length < bytesNeeded)
                _pcmScratch = new byte[bytesNeeded];
        }

        // Precedence is X-Apple-Client-Name, then the SDP session name, then User-Agent, then the
        // remote address; blank values are skipped.
        SenderName = FirstNonEmpty(req.Header("X-Apple-Client-Name"), sdp.SessionName, req.Header("User-Agent")) ?? remote.ToString();

        return RtspResponse.Ok();
    }

    /// <summary>
    /// Returns the first candidate that is not null or whitespace, or null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] candidates)
    {
        foreach (var candidate in candidates)
            if (!string.IsNullOrWhiteSpace(candidate))
                return candidate;
        return null;
    }

    private RtspResponse HandleSetup(RtspRequest req, IPAddress remote)
    {
        if (_sdp is null)
            return RtspResponse.Status(455, "Method Not Valid In This State");

        // Re-running SETUP while a receiver is already up would orphan its ports and sockets.
        if (_rtp is not null)
            return RtspResponse.Status(455, "Method Not Valid In This State");

        // A missing Transport header is parsed as an empty string.
        var transport = TransportHeader.Parse(req.Header("Transport") ?? "");
        if (!transport.IsUdp)
        {
            _logger.LogInformation("AirPlay: SETUP from {Remote} requested a non-UDP transport — replying 461", remote);
            return RtspResponse.Status(461, "Unsupported Transport");
        }

        // Three ports: audio, control and timing.
        var ports = _host.UdpPorts;
        _p1 = ports.Acquire(ProtocolType.Udp);
        _p2 = ports.Acquire(ProtocolType.Udp);
        _p3 = ports.Acquire(ProtocolType.Udp);
        // If only some ports were acquired, they stay in the fields; the pending end makes
        // EndAsync release each one that is not negative.
        if (_p1 < 0 || _p2 < 0 || _p3 < 0)
        {
            _logger.LogWarning("AirPlay: no free UDP ports for session from {Remote} — widen AirPlayUdpPortCount", remote);
            _pendingEndReason = "no UDP ports";
            return RtspResponse.Status(453, "Not Enough Bandwidth");
        }

        Socket? audio = null, control = null, timing = null;
        try
        {
            audio = Bind(_p1);
            control = Bind(_p2);
            timing = Bind(_p3);
        }
        catch
        {
            audio?.Dispose();
            control?.Dispose();
            timing?.Dispose();
            throw;
        }

        // Control and timing traffic goes to the sender's ports from its Transport header.
        _rtp = new RtpAudioReceiver(audio, control, timing,
            new IPEndPoint(remote, transport.ControlPort),
            new IPEndPoint(remote, transport.TimingPort),
            _time, _logger);
        // The handler is attached and _jitter set before Start, so the first packets find
        // everything in place; OnAudioPacket drops packets while any of the three is null.
        _rtp.AudioPacket += OnAudioPacket;

        _jitter = new JitterBuffer(_host.LatencyFrames, 352, 1024, 441);
        _rtp.Start();

        // The reply advertises the ports the receiver actually bound.
        return RtspResponse.Ok()
            .With("Transport", TransportHeader.BuildReply(_rtp.AudioPort, _rtp.ControlPort, _rtp.TimingPort))
            .With("Session", "1")
            .With("Audio-Jack-Status", "connected; type=analog");
    }

    private static Socket Bind(int port)
    {
        // IPv4 datagram socket bound on all interfaces; it is disposed if the bind fails.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Requires SETUP; a repeated RECORD returns the same reply without starting new loops.
    /// </summary>
    private RtspResponse HandleRecord()
    {
        if (_rtp is null || _jitter is null)
            return RtspResponse.Status(455, "Method Not Valid In This State");

        if (!_recording)
        {
            _recording = true;
            // Both timers tick on the injected TimeProvider.
            _pumpTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(PumpIntervalMs), _time);
            _watchdogTimer = new PeriodicTimer(WatchdogInterval, _time);
            _recordStartedAt = _time.GetTimestamp();
            // The loops get the session token, so EndAsync's cancel stops them, and disposing the
            // timers also ends their waits.
            _pumpTask = Task.Run(() => PumpAsync(_pumpTimer, _cts.Token));
            _watchdogTask = Task.Run(() => WatchdogAsync(_watchdogTimer, _cts.Token));
            // The host hears the sender's name, or "AirPlay" when none was found.
            _host.OnSessionStarted(SenderName ?? "AirPlay");
        }

        return RtspResponse.Ok()
            .With("Audio-Latency", _host.LatencyFrames.ToString(CultureInfo.InvariantCulture));
    }

    private RtspResponse HandleFlush()
    {
        // FLUSH and PAUSE both drop buffered audio and leave the loops running; before SETUP they
        // do nothing.
        _jitter?.Flush();
        return RtspResponse.Ok();
    }

    private RtspResponse HandleTeardown()
    {
        // The OK goes out first, and RunAsync then ends the session.
        _pendingEndReason = "teardown";
        return RtspResponse.Ok();
    }

    private RtspResponse HandleSetParameter(RtspRequest req)
    {
        // Branches on the content-type prefix; unrecognised types are still acknowledged with 200.
        var contentType = req.ContentType;

        if (contentType.StartsWith("text/parameters", StringComparison.OrdinalIgnoreCase))
        {
            var parameters = TextParameters.Parse(req.Body);
            // A missing or unparsable volume is ignored and leaves _lastVolume unchanged.
            if (parameters.TryGetValue("volume", out var volumeText)
                && float.TryParse(volumeText, NumberStyles.Float, CultureInfo.InvariantCulture, out var volume))
            {
                _lastVolume = volume;
                _host.OnVolume(volume);
            }
        }
        else if (contentType.StartsWith("application/x-dmap-tagged", StringComparison.OrdinalIgnoreCase))
        {
            _host.OnMetadata(DmapParser.Parse(req.Body));
        }
        else if (contentType.StartsWith("image/none", StringComparison.OrdinalIgnoreCase))
        {
            _host.OnArtwork(Array.Empty<byte>(), "image/none");
        }
        else if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            _host.OnArtwork(req.Body, contentType);
        }

        return RtspResponse.Ok();
    }

    /// <summary>
    /// Stays 0 until a SET_PARAMETER carries a volume.
    /// </summary>
    private float _lastVolume;

    private RtspResponse HandleGetParameter(RtspRequest req)
    {
        var response = RtspResponse.Ok();

        // A sender asking for "volume" gets the last volume it set, as text/parameters.
        if (System.Text.Encoding.ASCII.GetString(req.Body).Contains("volume", StringComparison.OrdinalIgnoreCase))
        {
            var body = System.Text.Encoding.ASCII.GetBytes(
                string.Create(CultureInfo.InvariantCulture, $"volume: {_lastVolume:F6}\r\n"));
            return new RtspResponse { Body = body }.With("Content-Type", "text/parameters");
        }

        // Other queries get an empty OK tagged text/parameters.
        return response.With("Content-Type", "text/parameters");
    }

    /// <summary>
    /// Called per packet by the receiver: copy, decrypt, decode, enqueue, then ask for
    /// retransmissions. Any failure drops only that packet.
    /// </summary>
    private void OnAudioPacket(ushort seq, uint timestamp, ReadOnlySpan<byte> payload)
    {
        // Decode under the lock so an ANNOUNCE that changes the ALAC cookie cannot hand us a
        // half-built codec.
        using (_decodeLock.EnterScope())
        {
            // Read under the lock, so one packet sees a single consistent codec, buffer and
            // receiver.
            var decoder = _decoder;
            var jitter = _jitter;
            var rtp = _rtp;
            if (decoder is null || jitter is null || rtp is null)
                return;

            // At most the scratch length is copied; an empty payload is dropped.
            var length = Math.Min(payload.Length, _packetScratch.Length);
            if (length == 0)
                return;

            payload[..length].CopyTo(_packetScratch);
            var packetBytes = _packetScratch.AsSpan(0, length);

            if (_aes is not null && _iv is not null)
            {
                try
                {
                    // Decrypts the scratch copy in place.
                    RaopCrypto.DecryptPacket(_aes, _iv, packetBytes);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    _logger.LogDebug(ex, "AirPlay: packet decrypt failed, dropping");
                    return;
                }
            }

            int frames;
            try
            {
                frames = decoder.Decode(packetBytes, _pcmScratch);
            }
            catch (AlacDecodeException ex)
            {
                _logger.LogDebug(ex, "AirPlay: ALAC decode failed, dropping packet");
                return;
            }
            catch (ArgumentException ex)
            {
                _logger.LogDebug(ex, "AirPlay: ALAC packet rejected, dropping");
                return;
            }

            if (frames <= 0)
                return;

            // The byte count is capped at the scratch size: 352 frames give 1408 bytes.
            var byteCount = Math.Min(frames * BytesPerFrame, _pcmScratch.Length);
            // Keyed by RTP sequence number, so the jitter buffer can order packets and find gaps.
            jitter.Enqueue(seq, _pcmScratch.AsSpan(0, byteCount));

            // Ask for any gap the jitter buffer has seen stay unfilled too long, batched per gap.
            foreach (var (firstMissing, count) in jitter.DrainRetransmitRequests(_time.GetTimestamp(), _time.TimestampFrequency))
            {
                rtp.SendRetransmitRequest(firstMissing, count);
            }
        }
    }

    private async Task PumpAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Pace output from its own clock: PCM is drained in proportion to elapsed wall time rather
        // than once per tick. A tick that turns up late or issues fewer reads than one interval's
        // worth of audio would otherwise emit frames that arrived in the meantime but lose their
        // timing, bending the receiver's clock and drifting the stream out of sync.
        var epoch = _time.GetTimestamp();
        long emittedFrames = 0;
        var buffer = new byte[MaxFramesPerTick * BytesPerFrame];

        try
        {
            // Returns false once EndAsync disposes the timer, which ends the loop.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Re-read each tick, so a null buffer just skips the tick.
                var jitter = _jitter;
                if (jitter is null)
                    continue;

                if (!jitter.IsPrimed)
                {
                    // Hold the epoch at the present until the first audio is emitted, so a pause
                    // while buffering is not paid back as one catch-up burst afterwards.
                    epoch = _time.GetTimestamp();
                    emittedFrames = 0;
                    continue;
                }

                // With 25 ms since epoch and 882 frames emitted, 0.025 × 44100 = 1102.5 truncates
                // to 1102, so 220 frames (880 bytes) are due.
                var dueFrames = (long)(_time.GetElapsedTime(epoch).TotalSeconds * SampleRate) - emittedFrames;
                dueFrames = Math.Clamp(dueFrames, 0, MaxFramesPerTick);

                if (dueFrames > 0)
                {
                    var read = jitter.Read(buffer.AsSpan(0, (int)dueFrames * BytesPerFrame));
                    if (read > 0)
                    {
                        _host.OnPcm(buffer.AsSpan(0, read));
                        // Only frames actually delivered count toward the pace.
                        emittedFrames += read / BytesPerFrame;
                    }

                    if (read < dueFrames * BytesPerFrame)
                    {
                        // The queue drained before the stream did (a stall or a burst of loss): all
                        // the receiver holds is silence, so stop counting that silence as audio and
                        // let the clock re-anchor the instant fresh data arrives.
                        epoch = _time.GetTimestamp();
                        emittedFrames = 0;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AirPlay: audio pump stopped");
        }
    }

    /// <summary>
    /// Sends a timing request each tick and ends a session whose sender has gone quiet for longer
    /// than the host's session timeout while leaving the RTSP connection open.
    /// </summary>
    private async Task WatchdogAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var rtp = _rtp; // snapshot: EndAsync nulls the field on another task while we read it
                if (rtp is not null)
                {
                    // Sent every tick, before the idle check.
                    rtp.SendTimingRequest();

                    // Idle time runs from the receiver's last traffic; the check only happens
                    // every 3 s, so an end can come up to one interval after the timeout passes.
                    var idle = _time.GetElapsedTime(rtp.LastTrafficTimestamp);
                    var timeout = _host.SessionTimeout;
                    if (idle > timeout)
                    {
                        // Not awaited: EndAsync's returned task waits on this very loop, which can
                        // only finish after the break.
                        _ = EndAsync(string.Create(CultureInfo.InvariantCulture, $"no traffic for {timeout.TotalSeconds:0.#}s"));
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AirPlay: watchdog stopped");
        }
    }

    /// <summary>
    /// Cleanup runs once; later calls return a completed task. The returned task completes when the
    /// pump and watchdog have stopped or their two-second waits ran out.
    /// </summary>
    public Task EndAsync(string reason)
    {
        bool wasClaimed;
        using (_lock.EnterScope())
        {
            if (_ended)
                return Task.CompletedTask;
            _ended = true;
            wasClaimed = _claimed;
        }

        // Stops a pending RTSP read and both loops.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }

        // Disposing the timers makes pending tick waits return false.
        _pumpTimer?.Dispose();
        _watchdogTimer?.Dispose();

        // Captured before the field is cleared below.
        var rtp = _rtp;

        if (_rtp is not null)
        {
            // Detached before disposal so no further packets reach OnAudioPacket through this
            // handler.
            _rtp.AudioPacket -= OnAudioPacket;
            _rtp.Dispose();
            _rtp = null;
        }

        var allocator = _host.UdpPorts;
        // Only ports actually acquired are released.
        if (_p1 >= 0)
        {
            allocator.Release(_p1);
            _p1 = -1;
        }
        if (_p2 >= 0)
        {
            allocator.Release(_p2);
            _p2 = -1;
        }
        if (_p3 >= 0)
        {
            allocator.Release(_p3);
            _p3 = -1;
        }

        _aes?.Dispose();
        _aes = null;

        // Closing the client also ends a pending RTSP read.
        try { _client.Close(); }
        catch (Exception ex) { _logger.LogDebug(ex, "AirPlay: error closing RTSP connection"); }

        // Only a session that held the claim releases it, so a session rejected with 453 cannot
        // release another session's claim.
        if (wasClaimed)
            _host.ReleaseSession(this, reason);

        // A session recorded at 0 and ended 12.34 s later logs "12.3s"; never-recorded sessions
        // log 0.
        var lasted = _recordStartedAt == 0 ? TimeSpan.Zero : _time.GetElapsedTime(_recordStartedAt);
        var audioIdle = rtp is null ? (TimeSpan?)null : _time.GetElapsedTime(rtp.LastTrafficTimestamp);
        _logger.LogInformation("AirPlay session ended ({Reason}) after {Lasted:0.#}s; last audio packet {AudioIdle}", reason,
            lasted.TotalSeconds,
            audioIdle is { } idle ? $"{idle.TotalSeconds:0.#}s ago" : "n/a (never recorded)");

        // Cleanup above is synchronous; only the loop drain is deferred.
        return DrainLoopsAsync();
    }

    /// <summary>
    /// Waits up to two seconds each for the pump and watchdog tasks to finish.
    /// </summary>
    private async Task DrainLoopsAsync()
    {
        // The fields are cleared, so the tasks are awaited by this call alone.
        var pump = _pumpTask;
        _pumpTask = null;
        var watchdog = _watchdogTask;
        _watchdogTask = null;

        foreach (var task in new[] { pump, watchdog })
        {
            if (task is null)
                continue;
            // A loop that faults or overruns its two seconds is logged, not rethrown.
            try { await task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "AirPlay: session loop did not drain cleanly"); }
        }
    }

    /// <summary>
    /// Ends with reason "disposed"; a no-op if the session already ended.
    /// </summary>
    public ValueTask DisposeAsync() => new(EndAsync("disposed"));
}
