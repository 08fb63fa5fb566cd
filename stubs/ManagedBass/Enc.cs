// Stand-in for the BASSenc add-ons of the BASS audio library (ManagedBass.Enc: BassEnc, BassEnc_Opus,
// BassEnc_Mp3). The stand-in has no Opus/MP3 codec: an encoder taps its channel as a DSP and emits the audio
// as 16-bit PCM in a WAV stream. Its HTTP server (bound to 127.0.0.1 unless an address is given) serves that
// stream to each connecting client; a cast sends it to an Icecast/Shoutcast server as a source.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;

namespace ManagedBass.Enc;

[Flags]
public enum EncodeFlags { Default = 0 }

[Flags]
public enum EncodeServer { Default = 0, NoHTTP = 1, Meta = 2 }

public enum EncodeNotifyStatus { Encoder = 1, Cast = 2, Server = 3, CastTimeout = 0x10000, QueueFull = 0x10001 }

public delegate void EncodeProcedure(int Handle, int Channel, IntPtr Buffer, int Length, IntPtr User);
public delegate void EncodeNotifyProcedure(int Handle, EncodeNotifyStatus Status, IntPtr User);
public delegate bool EncodeClientProcedure(int Handle, bool Connect, string Client, IntPtr Headers, IntPtr User);

public static class BassEnc_Opus
{
    /// <summary>
    /// Flags, Procedure and User are dropped and Options is only stored, so no encoded data reaches
    /// a callback. BASSenc_OPUS instead encodes to Ogg Opus with those options and passes its
    /// output to Procedure when one is given.
    /// </summary>
    public static int Start(int Handle, string? Options, EncodeFlags Flags, EncodeProcedure? Procedure, IntPtr User)
        => Encoder.Start(Handle, Options);
}

public static class BassEnc_Mp3
{
    /// <summary>
    /// Flags, Procedure and User are dropped and Options is only stored. BASSenc_MP3 instead
    /// encodes MP3 with those LAME options and passes its output to Procedure when one is given.
    /// </summary>
    public static int Start(int Handle, string? Options, EncodeFlags Flags, EncodeProcedure? Procedure, IntPtr User)
        => Encoder.Start(Handle, Options);
}

public static class BassEnc
{
    static Encoder? Find(int handle) => Core.Chans.Values.SelectMany(c => c.Taps).OfType<Encoder>().FirstOrDefault(e => e.Handle == handle);

    /// <summary>Stops an encoder, or every encoder on a channel, with its servers and cast.</summary>
    public static bool EncodeStop(int Handle) => Core.Run(() =>
    {
        var list = Core.Get(Handle) is { } c ? c.Taps.OfType<Encoder>().ToList() : Find(Handle) is { } e ? [e] : [];
        foreach (var enc in list)
        {
            enc.Ch.Taps.Remove(enc);
            enc.Dispose();
        }
        return list.Count > 0 ? Core.Ok(true) : Core.Fail(Errors.Handle, false);
    });

    public static bool EncodeSetNotify(int Handle, EncodeNotifyProcedure? Procedure, IntPtr User = default) => Core.Run(() =>
    {
        if (Find(Handle) is not { } e) return Core.Fail(Errors.Handle, false);
        (e.Notify, e.NotifyUser) = (Procedure, User);
        return Core.Ok(true);
    });

    /// <summary>Starts a server on "[address:]port" (port 0 = any free one); returns the port, or 0.</summary>
    public static int ServerInit(int Handle, string Port, int Buffer, int Burst, EncodeServer Flags, EncodeClientProcedure? Procedure, IntPtr User)
        => Core.Run(() =>
        {
            // Buffer and Burst are ignored, and of Flags only NoHTTP is read, so a new client gets
            // the audio from the moment it joins, with no backlog and no Shoutcast metadata.
            // BASSenc instead keeps a Buffer-sized backlog and sends up to Burst bytes of it to
            // each new client, and it sends metadata when Meta is set.
            if (Find(Handle) is not { } e) return Core.Fail(Errors.Handle, 0);
            int colon = Port.LastIndexOf(':');
            if (!int.TryParse(Port[(colon + 1)..], out var port) || port is < 0 or > 65535
                || !IPAddress.TryParse(colon > 0 ? Port[..colon] : "127.0.0.1", out var address))
                return Core.Fail(Errors.Parameter, 0);
            try
            {
                var server = new EncodeHttpServer(e, new IPEndPoint(address, port), Flags, Procedure, User);
                e.Servers.Add(server);
                return Core.Ok(server.Port);
            }
            catch (SocketException) { return Core.Fail(Errors.Busy, 0); }
        });

    /// <summary>The number of clients connected to the encoder's servers, or -1.</summary>
    public static int ServerGetClients(int Handle) => Core.Run(() =>
        Find(Handle) is not { } e ? Core.Fail(Errors.Handle, -1)
        : e.Servers.Count == 0 ? Core.Fail(Errors.NotAvailable, -1)
        : Core.Ok(e.Servers.Sum(s => s.Count)));

    /// <summary>Connects to "host:port/mount" (Icecast) or "host:port" (Shoutcast) as the stream's source.</summary>
    public static bool CastInit(int Handle, string Server, string? Password, string Content, string? Name, string? Url,
        string? Genre, string? Description, string? Headers, int Bitrate, bool Public)
    {
        var e = Core.Run(() => Find(Handle));
        if (e is null) return Core.Fail(Errors.Handle, false);
        var (cast, error) = Caster.Connect(e, Server, Password, Content, Name, Url, Genre, Description, Headers, Bitrate, Public);
        if (cast is null) return Core.Fail(error, false);
        return Core.Run(() =>
        {
            if (Find(Handle) is null) { cast.Close(); return Core.Fail(Errors.Handle, false); }
            e.Cast?.Close();
            e.Cast = cast;
            return Core.Ok(true);
        });
    }

    public static bool CastSetTitle(int Handle, byte[] Title, byte[]? Url)
    {
        var cast = Core.Run(() => Find(Handle) is { } e ? e.Cast : null);
        if (cast is null) return Core.Fail(Errors.NotAvailable, false);
        return cast.SetTitle(Title, Url) ? Core.Ok(true) : Core.Fail(Errors.Unknown, false);
    }
}

internal sealed class Encoder : Tap, IDisposable
{
    public readonly Chan Ch;
    public readonly string? Options;
    public readonly byte[] Header;
    public readonly List<EncodeHttpServer> Servers = new();
    public Caster? Cast;
    public EncodeNotifyProcedure? Notify;
    public IntPtr NotifyUser;

    Encoder(Chan ch, string? options)
    {
        (Ch, Options, Priority) = (ch, options, -1000);
        Header = Core.WavHeader(ch.Freq, ch.Chans);
    }

    public static int Start(int handle, string? options) => Core.Run(() =>
    {
        if (Core.Get(handle) is not { } c) return Core.Fail(Errors.Handle, 0);
        var e = new Encoder(c, options);
        c.Taps.Add(e);
        return Core.Ok(e.Handle);
    });

    public override void Process(Chan c, float[] buf, int off, int frames)
    {
        // With no server or cast attached, the audio is dropped here. A BASSenc encoder instead
        // encodes every block it receives and hands the result to its procedure.
        if (Servers.Count == 0 && Cast is null) return;
        var pcm = new byte[frames * c.Chans * 2];
        for (int i = 0; i < frames * c.Chans; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), Core.ToShort(buf[off * c.Chans + i]));
        foreach (var s in Servers) s.Send(pcm);
        Cast?.Send(pcm);
    }

    public void Raise(EncodeNotifyStatus status)
    {
        var (proc, user) = (Notify, NotifyUser);
        if (proc is not null) Task.Run(() => proc(Handle, status, user));
    }

    public void Dispose()
    {
        foreach (var s in Servers) s.Close();
        Servers.Clear();
        Cast?.Close();
        Cast = null;
    }
}

/// <summary>Serves the encoder's stream over HTTP: each client gets the WAV header, then the live PCM.</summary>
internal sealed class EncodeHttpServer
{
    sealed record Client(TcpClient Tcp, Channel<byte[]> Queue);

    readonly TcpListener _listener;
    readonly Encoder _enc;
    readonly EncodeServer _flags;
    readonly EncodeClientProcedure? _proc;
    readonly IntPtr _user;
    readonly List<Client> _clients = new();
    readonly CancellationTokenSource _cts = new();
    public readonly int Port;

    public EncodeHttpServer(Encoder enc, IPEndPoint at, EncodeServer flags, EncodeClientProcedure? proc, IntPtr user)
    {
        (_enc, _flags, _proc, _user) = (enc, flags, proc, user);
        _listener = new TcpListener(at);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    public int Count { get { lock (_clients) return _clients.Count; } }

    async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Serve(tcp);
        }
    }

    async Task Serve(TcpClient tcp)
    {
        var name = tcp.Client.RemoteEndPoint?.ToString() ?? "";
        var stream = tcp.GetStream();
        bool http = (_flags & EncodeServer.NoHTTP) == 0;
        IntPtr headers = IntPtr.Zero;
        Client? client = null;
        try
        {
            byte[] request = http ? await ReadRequest(stream) : [];
            int size = Math.Max(1024, request.Length + 2);
            headers = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, headers, size);
            Marshal.Copy(request, 0, headers, request.Length);
            bool accept = _proc?.Invoke(_enc.Handle, true, name, http ? headers : IntPtr.Zero, _user) ?? true;
            if (http)
            {
                var after = new byte[request.Length];
                Marshal.Copy(headers, after, 0, after.Length);
                string custom = after.AsSpan().SequenceEqual(request) && request.Length > 0 ? "" : Marshal.PtrToStringAnsi(headers) ?? "";
                string status = accept ? "HTTP/1.0 200 OK\r\n" : "HTTP/1.0 403 Forbidden\r\n";
                if (custom.StartsWith("HTTP/") || custom.StartsWith("ICY "))
                {
                    int eol = custom.IndexOf("\r\n", StringComparison.Ordinal);
                    (status, custom) = eol < 0 ? (custom + "\r\n", "") : (custom[..(eol + 2)], custom[(eol + 2)..]);
                }
                if (custom.Length > 0 && !custom.EndsWith("\r\n")) custom += "\r\n";
                if (accept && !custom.Contains("content-type:", StringComparison.OrdinalIgnoreCase)) custom += "Content-Type: audio/wav\r\n";
                await stream.WriteAsync(Encoding.Latin1.GetBytes(status + custom + "\r\n"), _cts.Token);
            }
            if (!accept) return;
            await stream.WriteAsync(_enc.Header, _cts.Token);
            client = new Client(tcp, Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest }));
            lock (_clients) _clients.Add(client);
            await foreach (var chunk in client.Queue.Reader.ReadAllAsync(_cts.Token)) await stream.WriteAsync(chunk, _cts.Token);
        }
        catch { /* the client went away or the server closed */ }
        finally
        {
            if (headers != IntPtr.Zero) Marshal.FreeHGlobal(headers);
            bool listed;
            lock (_clients) listed = client is not null && _clients.Remove(client);
            tcp.Dispose();
            if (listed && !_cts.IsCancellationRequested) _proc?.Invoke(_enc.Handle, false, name, IntPtr.Zero, _user);
        }
    }

    /// <summary>The request's header lines as a BASS multi-string (each NUL-terminated, then a final NUL).</summary>
    async Task<byte[]> ReadRequest(NetworkStream stream)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeout.CancelAfter(5000);
        var got = new List<byte>();
        var one = new byte[1];
        while (got.Count < 8192 && !(got.Count >= 4 && got[^4] == '\r' && got[^3] == '\n' && got[^2] == '\r' && got[^1] == '\n'))
        {
            if (await stream.ReadAsync(one, timeout.Token) == 0) break;
            got.Add(one[0]);
        }
        var lines = Encoding.Latin1.GetString(got.ToArray()).Split("\r\n").Where(l => l.Length > 0);
        return Encoding.Latin1.GetBytes(string.Concat(lines.Select(l => l + "\0")) + "\0");
    }

    public void Send(byte[] pcm)
    {
        lock (_clients) foreach (var c in _clients) c.Queue.Writer.TryWrite(pcm);
    }

    public void Close()
    {
        _cts.Cancel();
        _listener.Stop();
        lock (_clients)
        {
            foreach (var c in _clients) { c.Queue.Writer.TryComplete(); c.Tcp.Dispose(); }
            _clients.Clear();
        }
    }
}

/// <summary>A source connection to an Icecast (SOURCE with mount) or Shoutcast v1 (port + 1) server.</summary>
internal sealed class Caster
{
    readonly Encoder _enc;
    readonly TcpClient _tcp;
    readonly Channel<byte[]> _queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
    readonly string _host, _mount, _password;
    readonly int _port;
    volatile bool _closed;

    Caster(Encoder enc, TcpClient tcp, string host, int port, string mount, string password)
    {
        (_enc, _tcp, _host, _port, _mount, _password) = (enc, tcp, host, port, mount, password);
        _queue.Writer.TryWrite(enc.Header);
        _ = Pump();
    }

    public static (Caster?, Errors) Connect(Encoder e, string server, string? password, string content, string? name, string? url,
        string? genre, string? description, string? headers, int bitrate, bool pub)
    {
        server = server.Contains("://") ? server[(server.IndexOf("://", StringComparison.Ordinal) + 3)..] : server;
        int slash = server.IndexOf('/');
        string hostPort = slash < 0 ? server : server[..slash], mount = slash < 0 ? "" : server[slash..];
        int colon = hostPort.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(hostPort[(colon + 1)..], out var port)) return (null, Errors.Parameter);
        string host = hostPort[..colon];
        int timeout = Core.Run(() => Bass.GetConfig(Configuration.NetTimeOut, 5000));
        bool icecast = mount.Length > 0;
        var tcp = new TcpClient();
        try
        {
            if (!tcp.ConnectAsync(host, icecast ? port : port + 1).Wait(timeout)) { tcp.Dispose(); return (null, Errors.Timeout); }
            var s = tcp.GetStream();
            s.ReadTimeout = timeout;
            string info = $"ice-name: {name}\r\nice-url: {url}\r\nice-genre: {genre}\r\nice-description: {description}\r\nice-public: {(pub ? 1 : 0)}\r\nice-bitrate: {bitrate}\r\n{headers}";
            if (icecast)
            {
                var user = password?.Contains(':') == true ? password : "source:" + password;
                Write(s, $"SOURCE {mount} HTTP/1.0\r\nAuthorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(user))}\r\nContent-Type: {content}\r\n{info}\r\n");
                var reply = ReadLine(s);
                if (!reply.Contains(" 200")) { tcp.Dispose(); return (null, reply.Contains(" 401") || reply.Contains(" 403") ? Errors.CastDenied : Errors.Unknown); }
                while (ReadLine(s).Length > 0) { }
            }
            else
            {
                Write(s, password + "\r\n");
                if (!ReadLine(s).StartsWith("OK2")) { tcp.Dispose(); return (null, Errors.CastDenied); }
                Write(s, $"content-type: {content}\r\n{info.Replace("ice-", "icy-")}\r\n");
            }
            return (new Caster(e, tcp, host, port, mount, password ?? ""), Errors.OK);
        }
        catch (Exception)
        {
            tcp.Dispose();
            return (null, Errors.FileOpen);
        }
    }

    static void Write(Stream s, string text) => s.Write(Encoding.UTF8.GetBytes(text));

    static string ReadLine(Stream s)
    {
        var sb = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
        return sb.ToString();
    }

    async Task Pump()
    {
        try
        {
            var s = _tcp.GetStream();
            await foreach (var chunk in _queue.Reader.ReadAllAsync()) await s.WriteAsync(chunk);
        }
        catch
        {
            if (_closed) return;
            Close();
            Core.Run(() => _enc.Cast == this ? _enc.Cast = null : null);
            _enc.Raise(EncodeNotifyStatus.Cast);
        }
    }

    public void Send(byte[] pcm) => _queue.Writer.TryWrite(pcm);

    /// <summary>Pushes a title through the server's admin interface.</summary>
    public bool SetTitle(byte[] title, byte[]? url)
    {
        static string Esc(byte[]? b) => string.Concat((b ?? []).TakeWhile(x => x != 0)
            .Select(x => char.IsAsciiLetterOrDigit((char)x) || "-_.~".Contains((char)x) ? ((char)x).ToString() : $"%{x:X2}"));
        string query = _mount.Length > 0
            ? $"/admin/metadata?mount={Uri.EscapeDataString(_mount)}&mode=updinfo&song={Esc(title)}"
            : $"/admin.cgi?pass={Uri.EscapeDataString(_password)}&mode=updinfo&song={Esc(title)}&url={Esc(url)}";
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Core.Run(() => Bass.GetConfig(Configuration.NetTimeOut, 5000))) };
        var req = new HttpRequestMessage(HttpMethod.Get, $"http://{_host}:{_port}{query}");
        if (_mount.Length > 0)
        {
            var user = _password.Contains(':') ? _password : "source:" + _password;
            req.Headers.TryAddWithoutValidation("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
        }
        try { return http.Send(req).IsSuccessStatusCode; }
        catch (Exception) { return false; }
    }

    public void Close()
    {
        _closed = true;
        _queue.Writer.TryComplete();
        _tcp.Dispose();
    }
}
