/*
 * Drives the receiver end to end from a hand-written RAOP sender. StartReceiverAsync builds the
 * receiver with a RecordingMdnsAdvertiser and reads the RTSP port back from what was registered
 * there. RtspSender then speaks RTSP over TCP to that port, and audio goes as RTP over UDP to the
 * server_port the SETUP reply names. Receiver events complete TaskCompletionSources, and each one
 * is awaited with the Wait timeout. Each test stops the receiver in finally.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.AirPlay;
using OBMENIA.AirPlay.Mdns;
using OBMENIA.AirPlay.Net;

namespace OBMENIA.Tests.AirPlay;

/// <summary>A RAOP sender written here talks to the receiver over loopback TCP and UDP.</summary>
public sealed class AirPlayReceiverTests
{
    /// <summary>
    /// Bounds every awaited event and each single-byte read in ReadResponseAsync, so a missing
    /// reply fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Unencrypted_alac_session_delivers_pcm_volume_and_metadata()
    {
        var (receiver, port) = await StartReceiverAsync(password: null);
        var connected = new TaskCompletionSource<string?>();
        var released = new TaskCompletionSource();
        // The test expects Connected's detail to equal the SDP session name ("s=Test Sender"). A
        // return to Advertising marks that TEARDOWN ended the session.
        receiver.StateChanged += (state, detail) =>
        {
            if (state == AirPlayReceiverState.Connected) connected.TrySetResult(detail);
            if (state == AirPlayReceiverState.Advertising) released.TrySetResult();
        };
        var volume = new TaskCompletionSource<float>();
        receiver.VolumeChanged += v => volume.TrySetResult(v);
        var metadata = new TaskCompletionSource<AirPlayMetadata>();
        receiver.MetadataChanged += m => metadata.TrySetResult(m);

        // 2 * 352 * 2 = 1408 shorts is two packets of 352 stereo frames. The largest value is 1407
        // * 37 - 20000 = 32059, so the cast never wraps, and expectedPcm is 2816 bytes.
        var samples = Enumerable.Range(0, 2 * 352 * 2).Select(i => (short)(i * 37 - 20000)).ToArray();
        var expectedPcm = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
        var pcm = new MemoryStream();
        var pcmDone = new TaskCompletionSource();
        // Blocks may arrive split and on another thread, so they are appended under a lock.
        // Completion fires once the running length reaches 2816 bytes; extra bytes would make the
        // later Assert.Equal fail.
        receiver.PcmAvailable += block =>
        {
            lock (pcm)
            {
                pcm.Write(block);
                if (pcm.Length >= expectedPcm.Length) pcmDone.TrySetResult();
            }
        };

        // These sockets are only bound to get port numbers for the SETUP Transport header; the
        // test never reads from them.
        using var control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var timing = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new RtspSender(port);
        try
        {
            var options = await sender.RequestAsync("OPTIONS");
            Assert.Equal(200, options.Status);
            Assert.Contains("ANNOUNCE", options.Headers["Public"]);

            // The fmtp fields give 352 frames per packet, 16-bit samples, 2 channels and 44100 Hz.
            // This matches the 352-frame stride of the samples and RtpAudio's timestamps.
            var sdp = "v=0\r\no=iTunes 1 0 IN IP4 127.0.0.1\r\ns=Test Sender\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n"
                + "m=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\na=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100\r\n";
            Assert.Equal(200, (await sender.RequestAsync("ANNOUNCE", "application/sdp", Encoding.UTF8.GetBytes(sdp))).Status);

            var setup = await sender.RequestAsync("SETUP", headers:
                $"Transport: RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={Port(control)};timing_port={Port(timing)}");
            Assert.Equal(200, setup.Status);
            var transport = setup.Headers["Transport"];
            // Takes the number after server_port= from the semicolon-separated Transport reply.
            // Single throws if that field is absent or repeated.
            var audioPort = int.Parse(transport.Split(';').Single(p => p.StartsWith("server_port="))["server_port=".Length..]);
            Assert.Contains("control_port=", transport);
            Assert.Contains("timing_port=", transport);

            Assert.Equal(200, (await sender.RequestAsync("RECORD")).Status);
            Assert.Equal("Test Sender", await connected.Task.WaitAsync(Wait));

            using var audio = new UdpClient();
            // Packet 0 carries samples 0..703 and packet 1 carries 704..1407, each 352 stereo
            // frames. Both are sent as escape frames, so the PCM must come back bit-exact.
            for (ushort packet = 0; packet < 2; packet++)
                await audio.SendAsync(RtpAudio(packet, AlacTestFrames.Uncompressed(samples.AsSpan(packet * 704, 704))),
                    new IPEndPoint(IPAddress.Loopback, audioPort));
            await pcmDone.Task.WaitAsync(Wait);
            lock (pcm) Assert.Equal(expectedPcm, pcm.ToArray());

            // Two SET_PARAMETER requests in one write: the parser takes pipelined requests apart.
            byte[] dmap = Atom("mlit", [.. Atom("minm", "Song"u8), .. Atom("asar", "Artist"u8), .. Atom("asal", "Album"u8)]);
            await sender.WriteAsync([
                .. RtspSender.Build("SET_PARAMETER", "text/parameters", "volume: -15.000000\r\n"u8.ToArray()),
                .. RtspSender.Build("SET_PARAMETER", "application/x-dmap-tagged", dmap)]);
            // Responses are read in request order; the volume reply comes first, then the metadata
            // reply.
            Assert.Equal(200, (await sender.ReadResponseAsync()).Status);
            Assert.Equal(200, (await sender.ReadResponseAsync()).Status);
            Assert.Equal(-15f, await volume.Task.WaitAsync(Wait));
            Assert.Equal(new AirPlayMetadata("Song", "Artist", "Album"), await metadata.Task.WaitAsync(Wait));

            // TEARDOWN is answered, then ends the session and frees the receiver for the next sender.
            Assert.Equal(200, (await sender.RequestAsync("TEARDOWN")).Status);
            await released.Task.WaitAsync(Wait);
            Assert.Equal(AirPlayReceiverState.Advertising, receiver.State);
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the receiver running and
            // its ports bound.
            await receiver.StopAsync();
        }
    }

    [Fact]
    public async Task Digest_authentication_refuses_a_wrong_password()
    {
        var (receiver, port) = await StartReceiverAsync(password: "secret");
        using var sender = new RtspSender(port);
        try
        {
            var challenge = await sender.RequestAsync("OPTIONS");
            Assert.Equal(401, challenge.Status);
            // Cuts the nonce by splitting at nonce=" and trimming the closing quote, which relies
            // on nonce being the last parameter of the header.
            var nonce = challenge.Headers["WWW-Authenticate"].Split("nonce=\"")[1].TrimEnd('"');

            // Both attempts reuse the first nonce, so the receiver must still accept it after a
            // failed attempt.
            Assert.Equal(401, (await sender.RequestAsync("OPTIONS", headers: Digest("wrong", nonce))).Status);
            Assert.Equal(200, (await sender.RequestAsync("OPTIONS", headers: Digest("secret", nonce))).Status);
        }
        finally
        {
            await receiver.StopAsync();
        }
    }

    private static async Task<(AirPlayReceiver Receiver, int Port)> StartReceiverAsync(string? password)
    {
        var advertiser = new RecordingMdnsAdvertiser(NullLogger.Instance);
        var receiver = new AirPlayReceiver(() => advertiser, new PortAllocator(41500, 20), new PortAllocator(41600, 60),
            TimeProvider.System, NullLogger.Instance);
        // A latency of one packet starts playout at once and keeps the buffer from dropping or repeating frames.
        await receiver.StartAsync(new AirPlayEndpointOptions
        {
            EndpointId = Guid.NewGuid(), Name = "Test", LatencyFrames = 352, Password = password,
        });
        Assert.Equal(AirPlayReceiverState.Advertising, receiver.State);
        // The port handed to the advertiser's RegisterAsync is the one RtspSender connects to over
        // TCP.
        return (receiver, advertiser.Port);
    }

    private static int Port(UdpClient client) => ((IPEndPoint)client.Client.LocalEndPoint!).Port;

    private static string Digest(string password, string nonce)
    {
        static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
        // Digest without qop: HA1 = MD5("iTunes:raop:password"), HA2 = MD5("OPTIONS:uri"),
        // response = MD5(HA1:nonce:HA2), all as lowercase hex. Because the method is fixed, the
        // header is only valid on OPTIONS requests.
        var response = Md5($"{Md5($"iTunes:raop:{password}")}:{nonce}:{Md5($"OPTIONS:{RtspSender.Uri}")}");
        return $"Authorization: Digest username=\"iTunes\", realm=\"raop\", nonce=\"{nonce}\", uri=\"{RtspSender.Uri}\", response=\"{response}\"";
    }

    internal static byte[] RtpAudio(ushort seq, byte[] payload)
    {
        // The 12-byte RTP header has sequence at bytes 2-3 and timestamp at 4-7, both big-endian;
        // the SSRC in bytes 8-11 stays zero.
        var packet = new byte[12 + payload.Length];
        // 0x80 is RTP version 2 with no padding, extension or CSRCs.
        packet[0] = 0x80;
        // 96 is payload type 96 from the SDP rtpmap, with the marker bit clear.
        packet[1] = 96;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), seq);
        // The timestamp advances by 352 frames per packet, so packet 1 is stamped 352.
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), seq * 352u);
        payload.CopyTo(packet, 12);
        return packet;
    }

    private static byte[] Atom(string tag, ReadOnlySpan<byte> body)
    {
        // An atom is a 4-byte ASCII tag, a 4-byte big-endian body length, then the body; this
        // assumes tag has exactly four characters.
        var atom = new byte[8 + body.Length];
        Encoding.ASCII.GetBytes(tag).CopyTo(atom, 0);
        BinaryPrimitives.WriteInt32BigEndian(atom.AsSpan(4), body.Length);
        body.CopyTo(atom.AsSpan(8));
        return atom;
    }

    internal sealed class RtspSender(int port) : IDisposable
    {
        public const string Uri = "rtsp://127.0.0.1/3413821438";
        /// <summary>
        /// Static and incremented with Interlocked, so CSeq keeps rising across every sender and
        /// test in the process.
        /// </summary>
        private static int _cseq;
        private readonly TcpClient _client = new("127.0.0.1", port);

        /// <summary>
        /// The extra headers argument is one header line without its CRLF. Content-Type and
        /// Content-Length are written only together, so every caller with a body also passes a
        /// content type.
        /// </summary>
        public static byte[] Build(string method, string? contentType, byte[] body, string? headers = null)
        {
            var head = new StringBuilder($"{method} {Uri} RTSP/1.0\r\nCSeq: {Interlocked.Increment(ref _cseq)}\r\n");
            if (headers is not null) head.Append(headers).Append("\r\n");
            if (contentType is not null) head.Append($"Content-Type: {contentType}\r\nContent-Length: {body.Length}\r\n");
            return [.. Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()), .. body];
        }

        public async Task<(int Status, Dictionary<string, string> Headers)> RequestAsync(
            string method, string? contentType = null, byte[]? body = null, string? headers = null)
        {
            await WriteAsync(Build(method, contentType, body ?? [], headers));
            return await ReadResponseAsync();
        }

        public Task WriteAsync(byte[] bytes) => _client.GetStream().WriteAsync(bytes).AsTask();

        public async Task<(int Status, Dictionary<string, string> Headers)> ReadResponseAsync()
        {
            var stream = _client.GetStream();
            var head = new List<byte>();
            var one = new byte[1];
            // Reads one byte at a time so the head stops exactly at the blank line, and bytes of a
            // pipelined next response stay in the stream.
            while (!CollectionsMarshal.AsSpan(head).EndsWith("\r\n\r\n"u8))
            {
                if (await stream.ReadAsync(one).AsTask().WaitAsync(Wait) == 0) throw new EndOfStreamException();
                head.Add(one[0]);
            }
            var lines = Encoding.ASCII.GetString([.. head]).TrimEnd().Split("\r\n");
            // Splits each header at its first colon. A repeated header name would make
            // ToDictionary throw.
            var headers = lines.Skip(1).ToDictionary(l => l[..l.IndexOf(':')], l => l[(l.IndexOf(':') + 1)..].Trim());
            if (headers.TryGetValue("Content-Length", out var length))
                await stream.ReadExactlyAsync(new byte[int.Parse(length)]);
            // The status is the second space-separated token of "RTSP/1.0 200 OK".
            return (int.Parse(lines[0].Split(' ')[1]), headers);
        }

        public void Dispose() => _client.Dispose();
    }
}
