// Stand-in for the BASS audio library (ManagedBass.Bass): devices 0 ("No sound") and 1 (one output that
// plays nowhere), PCM WAV file and HTTP streams, push and procedure streams, syncs, attributes, levels, FX.
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace ManagedBass;

public static class Bass
{
    sealed class Dev(string name, string? driver)
    {
        public readonly string Name = name;
        public readonly string? Driver = driver;
        public bool Init;
        public int Freq;
        public DeviceInitFlags Flags;
    }

    /// <summary>
    /// A fixed list, unlike BASS, which lists the system's real output devices; device 1 is the one
    /// Init picks for -1 and reports as default.
    /// </summary>
    static readonly Dev[] Devs = [new("No sound", null), new("Speakers (OBMENIA Stand-in Audio)", "standin")];
    static readonly Dictionary<Configuration, int> Config = new() { [Configuration.NetTimeOut] = 5000 };
    static string? _agent;
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    [ThreadStatic] static int? _current;
    [ThreadStatic] static Errors _error;
    [ThreadStatic] static float[]? _buf;

    internal static Errors Error { get => _error; set => _error = value; }

    /// <summary>The error code of the last call on this thread.</summary>
    public static Errors LastError => _error;

    internal static int Resolve() => _current is int c && Devs[c].Init ? c : Array.FindIndex(Devs, d => d.Init);

    internal static int GetConfig(Configuration option, int fallback) => Config.TryGetValue(option, out var v) ? v : fallback;

    // ---- devices -----------------------------------------------------------------------------

    public static bool Init(int Device = -1, int Frequency = 44100, DeviceInitFlags Flags = DeviceInitFlags.Default, IntPtr Win = default, IntPtr ClsID = default)
        => Core.Run(() =>
        {
            if (Device == -1) Device = 1;
            if (Device < 0 || Device >= Devs.Length) return Core.Fail(Errors.Device, false);
            var d = Devs[Device];
            if (d.Init) return Core.Fail(Errors.Already, false);
            (d.Init, d.Freq, d.Flags) = (true, Frequency, Flags);
            _current = Device;
            return Core.Ok(true);
        });

    /// <summary>Frees the current thread's device and every stream on it.</summary>
    public static bool Free() => Core.Run(() =>
    {
        int d = Resolve();
        if (d < 0) return Core.Fail(Errors.Init, false);
        foreach (var c in Core.Chans.Values.Where(c => c.Device == d).ToList()) Core.Free(c);
        Devs[d].Init = false;
        return Core.Ok(true);
    });

    public static int CurrentDevice
    {
        get => Core.Run(() => Resolve() is var d and >= 0 ? Core.Ok(d) : Core.Fail(Errors.Init, -1));
        set
        {
            var ok = Core.Run(() =>
            {
                if (value < 0 || value >= Devs.Length) return Core.Fail(Errors.Device, false);
                if (!Devs[value].Init) return Core.Fail(Errors.Init, false);
                _current = value;
                return Core.Ok(true);
            });
            if (!ok) throw new BassException();
        }
    }

    public static int DeviceCount
    {
        get
        {
            int i = 0;
            while (GetDeviceInfo(i, out _)) i++;
            return i;
        }
    }

    public static bool GetDeviceInfo(int Device, out DeviceInfo Info)
    {
        var (ok, info) = Core.Run(() =>
        {
            if (Device < 0 || Device >= Devs.Length) return Core.Fail(Errors.Device, (false, default(DeviceInfo)));
            var d = Devs[Device];
            return Core.Ok((true, new DeviceInfo
            {
                Name = d.Name, Driver = d.Driver, IsEnabled = true, IsDefault = Device == 1, IsInitialized = d.Init,
            }));
        });
        Info = info;
        return ok;
    }

    public static DeviceInfo GetDeviceInfo(int Device)
    {
        if (!GetDeviceInfo(Device, out var info)) throw new BassException();
        return info;
    }

    public static bool GetInfo(out BassInfo Info)
    {
        var (ok, info) = Core.Run(() =>
        {
            int d = Resolve();
            if (d < 0) return Core.Fail(Errors.Init, (false, default(BassInfo)));
            var dev = Devs[d];
            bool latency = (dev.Flags & DeviceInitFlags.Latency) != 0;
            // Fixed capability values (two speakers, 10 ms buffer and latency, DirectSound 9)
            // rather than figures measured from the hardware as BASS does.
            return Core.Ok((true, new BassInfo
            {
                SpeakerCount = 2, SampleRate = dev.Freq, MinBufferLength = d == 0 ? 0 : 10, Latency = latency && d > 0 ? 10 : 0,
                DSVersion = d == 0 ? 0 : 9, SupportsDirectSound = d > 0,
            }));
        });
        Info = info;
        return ok;
    }

    public static bool Configure(Configuration Option, bool Value) => Configure(Option, Value ? 1 : 0);

    /// <summary>
    /// Any option is stored and reported as success, where BASS rejects options it does not know
    /// with an error.
    /// </summary>
    public static bool Configure(Configuration Option, int Value) => Core.Run(() => { Config[Option] = Value; return Core.Ok(true); });

    public static bool Configure(Configuration Option, IntPtr Value) => Core.Run(() =>
    {
        // Only the user-agent string is taken; BASS also accepts other pointer options, such as
        // the proxy.
        if (Option != Configuration.NetAgent) return Core.Fail(Errors.Type, false);
        _agent = Value == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(Value);
        return Core.Ok(true);
    });

    /// <summary>No add-on can be loaded into the stand-in, so every plugin load fails as BASS reports it.</summary>
    public static int PluginLoad(string FilePath) => Core.Fail(File.Exists(FilePath) ? Errors.FileFormat : Errors.FileOpen, 0);

    // ---- streams -----------------------------------------------------------------------------

    /// <summary>A PCM WAV file (8/16/24/32-bit or float), decoded to 16-bit, or float with <see cref="BassFlags.Float"/>.</summary>
    public static int CreateStream(string File, long Offset = 0, long Length = 0, BassFlags Flags = BassFlags.Default)
        => Core.Run(() =>
        {
            int dev = Resolve();
            if (dev < 0) return Core.Fail(Errors.Init, 0);
            FileStream fs;
            // Length is ignored here, so the stream runs to the end of the file, while BASS limits
            // it to Length bytes when that is not 0.
            try { fs = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = Offset }; }
            catch (Exception) { return Core.Fail(Errors.FileOpen, 0); }
            // Non-WAV files fail here with a format error, whereas BASS also decodes formats such
            // as MP3 and OGG.
            if (!Core.ReadWavHeader(fs, out var fmt))
            {
                fs.Dispose();
                return Core.Fail(Errors.FileFormat, 0);
            }
            return Add(new WavStream(fs, fmt, File), fmt.Rate, fmt.Chans, Flags, dev);
        });

    /// <summary>A WAV stream served over HTTP, downloaded in the background while it is read.</summary>
    public static int CreateStream(string Url, int Offset, BassFlags Flags, DownloadProcedure? Procedure, IntPtr User = default)
    {
        int dev = Core.Run(Resolve);
        if (dev < 0) return Core.Fail(Errors.Init, 0);
        // Only http and https are accepted, where BASS also streams ftp URLs; Offset, Procedure
        // and User are ignored, whereas BASS starts at Offset and passes downloaded data to
        // Procedure.
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return Core.Fail(Errors.FileOpen, 0);
        int timeout = Core.Run(() => GetConfig(Configuration.NetTimeOut, 5000));
        var cts = new CancellationTokenSource();
        HttpResponseMessage resp;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, uri);
            if (_agent is { Length: > 0 } agent) req.Headers.TryAddWithoutValidation("User-Agent", agent);
            var send = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!send.Wait(timeout))
            {
                cts.Cancel();
                return Core.Fail(Errors.Timeout, 0);
            }
            resp = send.Result;
        }
        catch (Exception) { return Core.Fail(Errors.FileOpen, 0); }
        if (!resp.IsSuccessStatusCode)
        {
            resp.Dispose();
            return Core.Fail(Errors.FileOpen, 0);
        }
        var body = resp.Content.ReadAsStream();
        var parse = Task.Run(() => Core.ReadWavHeader(body, out var f) ? f : (Core.WavFormat?)null);
        if (!parse.Wait(timeout) || parse.Result is not { } fmt)
        {
            resp.Dispose();
            return Core.Fail(parse.IsCompleted ? Errors.FileFormat : Errors.Timeout, 0);
        }
        var headers = new List<string> { $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {(int)resp.StatusCode} {resp.ReasonPhrase}" };
        foreach (var (name, values) in resp.Headers.Concat<KeyValuePair<string, IEnumerable<string>>>(resp.Content.Headers))
            headers.Add($"{name}: {string.Join(", ", values)}");
        return Core.Run(() => Add(new WavStream(fmt, body, headers, Url), fmt.Rate, fmt.Chans, Flags, dev));
    }

    /// <summary>
    /// Only push streams are made; BASS also accepts the dummy and device procedure types, which
    /// fail here with a parameter error.
    /// </summary>
    public static int CreateStream(int Frequency, int Channels, BassFlags Flags, StreamProcedureType ProcedureType)
        => Core.Run(() => ProcedureType != StreamProcedureType.Push
            ? Core.Fail(Errors.Parameter, 0)
            : NewStream(new PushStream(), Frequency, Channels, Flags));

    public static int CreateStream(int Frequency, int Channels, BassFlags Flags, StreamProcedure Procedure, IntPtr User = default)
        => Core.Run(() => NewStream(new ProcStream(Procedure, User), Frequency, Channels, Flags));

    internal static int NewStream(Chan c, int freq, int chans, BassFlags flags)
    {
        int dev = Resolve();
        if (dev < 0) return Core.Fail(Errors.Init, 0);
        if (freq <= 0 || chans is < 1 or > 8) return Core.Fail(Errors.SampleFormat, 0);
        return Add(c, freq, chans, flags, dev);
    }

    static int Add(Chan c, int freq, int chans, BassFlags flags, int dev)
    {
        (c.Freq, c.Chans, c.Flags, c.Device) = (freq, chans, flags & ~BassFlags.Unicode, dev);
        Core.Register(c);
        return Core.Ok(c.Handle);
    }

    public static bool StreamFree(int Handle) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, false);
        Core.Free(c);
        return Core.Ok(true);
    });

    /// <summary>Queues data on a push stream; (h, 0, 0) only returns the queued byte count.</summary>
    public static int StreamPutData(int Handle, IntPtr Buffer, int Length) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not PushStream c) return Core.Fail(Errors.Handle, -1);
        bool end = (Length & unchecked((int)0x80000000)) != 0;
        int bytes = Length & 0x7FFFFFFF;
        var samples = new float[Buffer == IntPtr.Zero ? 0 : bytes / c.Bps];
        if (samples.Length > 0)
        {
            var raw = new byte[samples.Length * c.Bps];
            Marshal.Copy(Buffer, raw, 0, raw.Length);
            Core.Decode(raw, samples, c.Bps * 8, c.Bps == 4);
        }
        if (samples.Length > 0 || end) c.Put(samples, end);
        return Core.Ok(c.QueuedBytes);
    });

    // ---- channels ----------------------------------------------------------------------------

    /// <summary>Starts a non-decoding channel; the playback clock then pulls it at its rate.</summary>
    public static bool ChannelPlay(int Handle, bool Restart = false) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, false);
        if (c.IsDecode) return Core.Fail(Errors.Decode, false);
        if (Restart || c.Ended) c.SetPosition(0);
        if (!c.Playing || Restart)
            (c.Playing, c.PlayStartTick, c.PlayedFrames) = (true, Stopwatch.GetTimestamp(), 0);
        PlaybackClock.Ensure();
        return Core.Ok(true);
    });

    public static PlaybackState ChannelIsActive(int Handle) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, PlaybackState.Stopped);
        Bass.Error = Errors.OK;
        if (c.IsDecode) return c.Ended ? PlaybackState.Stopped : c.Stalled ? PlaybackState.Stalled : PlaybackState.Playing;
        return !c.Playing ? PlaybackState.Stopped : c.Stalled || c.Short ? PlaybackState.Stalled : PlaybackState.Playing;
    });

    /// <summary>Pulls decoded data, advancing the channel; -1 with <see cref="Errors.Ended"/> once it has ended.</summary>
    public static int ChannelGetData(int Handle, IntPtr Buffer, int Length) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, -1);
        // Playing channels are refused, whereas BASS also returns sample data from them; Length is
        // read as a byte count only, so BASS's data flags, such as FFT requests, are not honoured.
        if (!c.IsDecode) return Core.Fail(Errors.NotAvailable, -1);
        int frames = Math.Max(0, Length) / c.FrameBytes;
        if (_buf is null || _buf.Length < frames * c.Chans) _buf = new float[frames * c.Chans];
        int n = c.Read(_buf, 0, frames);
        if (n == 0 && c.Ended) return Core.Fail(Errors.Ended, -1);
        if (c.Bps == 4) Marshal.Copy(_buf, 0, Buffer, n * c.Chans);
        else
        {
            var s = new short[n * c.Chans];
            for (int i = 0; i < s.Length; i++) s[i] = Core.ToShort(_buf[i]);
            Marshal.Copy(s, 0, Buffer, s.Length);
        }
        return Core.Ok(n * c.FrameBytes);
    });

    /// <summary>
    /// Mode is ignored in the position calls here and every value is taken in bytes, while BASS
    /// also handles other position modes.
    /// </summary>
    public static long ChannelGetLength(int Handle, PositionFlags Mode = PositionFlags.Bytes) => Core.Run(() =>
        Core.Get(Handle) is not { } c ? Core.Fail(Errors.Handle, -1L)
        : c.LengthFrames < 0 ? Core.Fail(Errors.NotAvailable, -1L)
        : Core.Ok(c.LengthFrames * c.FrameBytes));

    public static long ChannelGetPosition(int Handle, PositionFlags Mode = PositionFlags.Bytes) => Core.Run(() =>
        Core.Get(Handle) is { } c ? Core.Ok(c.Pos * c.FrameBytes) : Core.Fail(Errors.Handle, -1L));

    public static bool ChannelSetPosition(int Handle, long Position, PositionFlags Mode = PositionFlags.Bytes) => Core.Run(() =>
        Core.Get(Handle) is not { } c ? Core.Fail(Errors.Handle, false)
        : Position < 0 ? Core.Fail(Errors.Position, false)
        : c.SetPosition(Position / c.FrameBytes) && Core.Ok(true));

    public static double ChannelBytes2Seconds(int Handle, long Position) => Core.Run(() =>
        Core.Get(Handle) is not { } c ? Core.Fail(Errors.Handle, -1.0)
        : Position < 0 ? Core.Fail(Errors.Parameter, -1.0)
        : Core.Ok(Position / (double)((long)c.Freq * c.FrameBytes)));

    public static long ChannelSeconds2Bytes(int Handle, double Position) => Core.Run(() =>
        Core.Get(Handle) is { } c ? Core.Ok((long)(Position * c.Freq) * c.FrameBytes) : Core.Fail(Errors.Handle, -1L));

    public static bool ChannelGetInfo(int Handle, out ChannelInfo Info)
    {
        var (ok, info) = Core.Run(() => Core.Get(Handle) is not { } c
            ? Core.Fail(Errors.Handle, (false, default(ChannelInfo)))
            : Core.Ok((true, new ChannelInfo
            {
                Frequency = c.Freq, Channels = c.Chans, Flags = c.Flags, ChannelType = c.Type,
                OriginalResolution = c.OrigRes, FileName = c.FileName,
            })));
        Info = info;
        return ok;
    }

    public static ChannelInfo ChannelGetInfo(int Handle)
    {
        if (!ChannelGetInfo(Handle, out var info)) throw new BassException();
        return info;
    }

    /// <summary>Peak of the latest data as the channel is heard (its volume applied): left in the low word,
    /// right in the high word, 0..32768.</summary>
    public static int ChannelGetLevel(int Handle) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, -1);
        if (!c.IsDecode && !c.Playing) return Core.Fail(Errors.NotPlaying, 0);
        if (Environment.TickCount64 - c.PeakTick > 250) return Core.Ok(0);
        float v = Math.Max(0f, c.Volume.Get());
        int L = (int)(Math.Min(1f, c.PeakL * v) * 32768), R = (int)(Math.Min(1f, c.PeakR * v) * 32768);
        return Core.Ok(L | R << 16);
    });

    /// <summary>Only HTTP streams carry tags here (their response headers); files have none.</summary>
    public static IntPtr ChannelGetTags(int Handle, TagType Tags) => Core.Run(() =>
        Core.Get(Handle) is not { } c ? Core.Fail(Errors.Handle, IntPtr.Zero)
        : c.Tags(Tags) is var p && p != IntPtr.Zero ? Core.Ok(p) : Core.Fail(Errors.NotAvailable, IntPtr.Zero));

    public static bool ChannelSetAttribute(int Handle, ChannelAttribute Attribute, float Value) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, false);
        // Only the volume attributes are kept; BASS also supports others, such as pan and
        // frequency, which fail here with a type error.
        switch (Attribute)
        {
            case ChannelAttribute.Volume: c.Volume.Set(Value); break;
            case ChannelAttribute.VolumeDSP: c.VolDsp.Gain.Set(Value); break;
            case ChannelAttribute.VolumeDSPPriority: c.VolDsp.Priority = (int)Value; break;
            default: return Core.Fail(Errors.Type, false);
        }
        return Core.Ok(true);
    });

    public static bool ChannelSlideAttribute(int Handle, ChannelAttribute Attribute, float Value, int Time) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, false);
        var attr = Attribute switch { ChannelAttribute.Volume => c.Volume, ChannelAttribute.VolumeDSP => c.VolDsp.Gain, _ => null };
        if (attr is null) return Core.Fail(Errors.Type, false);
        attr.Slide(Value, Time);
        return Core.Ok(true);
    });

    /// <summary>End syncs fire when the channel runs out, Position syncs when it passes the byte offset.</summary>
    public static int ChannelSetSync(int Handle, SyncFlags Type, long Parameter, SyncProcedure Procedure, IntPtr User = default) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, 0);
        var s = new Sync(Core.NewHandle(), Type, Parameter, Procedure, User);
        c.Syncs.Add(s);
        return Core.Ok(s.Handle);
    });

    public static bool ChannelRemoveSync(int Handle, int Sync) => Core.Run(() =>
        Core.Get(Handle) is { } c && c.Syncs.RemoveAll(s => s.Handle == Sync) > 0 ? Core.Ok(true) : Core.Fail(Errors.Handle, false));

    /// <summary>Effects keep their parameters; a PeakEQ also filters the audio, the others do not alter it.</summary>
    public static int ChannelSetFX(int Handle, EffectType Type, int Priority) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, 0);
        int fx = Core.NewHandle();
        c.Fx[fx] = (Type, null);
        if (Type == EffectType.PeakEQ) c.Taps.Add(new PeakEqTap(fx, Priority));
        return Core.Ok(fx);
    });

    public static bool FXSetParameters(int Handle, IEffectParameter Parameters) => Core.Run(() =>
    {
        var c = Core.Chans.Values.FirstOrDefault(c => c.Fx.ContainsKey(Handle));
        if (c is null) return Core.Fail(Errors.Handle, false);
        if (c.Fx[Handle].Type != Parameters.FXType) return Core.Fail(Errors.Parameter, false);
        c.Fx[Handle] = (Parameters.FXType, Parameters);
        if (Parameters is Fx.PeakEQParameters eq) c.Taps.OfType<PeakEqTap>().First(t => t.Handle == Handle).Set(eq, c.Freq);
        return Core.Ok(true);
    });

    public static bool ChannelRemoveFX(int Handle, int FX) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c || !c.Fx.Remove(FX)) return Core.Fail(Errors.Handle, false);
        c.Taps.RemoveAll(t => t is PeakEqTap && t.Handle == FX);
        return Core.Ok(true);
    });

    /// <summary>A DSP on the channel: called with each block the channel produces, in its sample format.</summary>
    public static int ChannelSetDSP(int Handle, DSPProcedure Procedure, IntPtr User = default, int Priority = 0) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, 0);
        var tap = new UserDspTap(Procedure, User) { Priority = Priority };
        c.Taps.Add(tap);
        return Core.Ok(tap.Handle);
    });

    public static bool ChannelRemoveDSP(int Handle, int DSP) => Core.Run(() =>
        Core.Get(Handle) is { } c && c.Taps.RemoveAll(t => t is UserDspTap && t.Handle == DSP) > 0
            ? Core.Ok(true) : Core.Fail(Errors.Handle, false));
}
