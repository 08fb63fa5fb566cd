// Stand-in for the BASS audio library (ManagedBass): the managed engine behind the stand-in API.
// Channels produce 32-bit float frames internally; ChannelGetData hands them out as float or 16-bit.
// One lock guards the engine; user callbacks (syncs) run after it is released, on the calling thread.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ManagedBass;

internal static class Core
{
    internal static readonly object Gate = new();
    static int _nextHandle = 0x10000;
    internal static readonly Dictionary<int, Chan> Chans = new();
    [ThreadStatic] static List<Action>? _pending;
    [ThreadStatic] static int _depth;

    internal static int NewHandle() => Interlocked.Increment(ref _nextHandle);

    /// <summary>Runs an API call under the engine lock, then any callbacks it queued.</summary>
    internal static T Run<T>(Func<T> call)
    {
        T result;
        lock (Gate)
        {
            _depth++;
            try { result = call(); }
            finally { _depth--; }
        }
        if (_depth == 0)
        {
            while (_pending is { Count: > 0 } list)
            {
                _pending = null;
                foreach (var a in list)
                {
                    try { a(); } catch { /* a callback's fault stays in the callback, as with BASS */ }
                }
            }
        }
        return result;
    }

    internal static void Defer(Action a) => (_pending ??= new()).Add(a);

    internal static T Fail<T>(Errors e, T value) { Bass.Error = e; return value; }
    internal static T Ok<T>(T value) { Bass.Error = Errors.OK; return value; }

    internal static Chan? Get(int handle) => Chans.TryGetValue(handle, out var c) ? c : null;

    internal static void Register(Chan c) { Chans[c.Handle] = c; }

    internal static void Free(Chan c)
    {
        if (!Chans.Remove(c.Handle)) return;
        c.Playing = false;
        c.Owner?.Sources.Remove(c);
        c.Owner = null;
        if (c is Mixer m)
        {
            foreach (var s in m.Sources) s.Owner = null;
            m.Sources.Clear();
        }
        if (c is Splitter sp) sp.Group.Splits.Remove(sp);
        foreach (var sp2 in Chans.Values.OfType<Splitter>().Where(s => s.Group.Src == c).ToList()) Free(sp2);
        foreach (var t in c.Taps.OfType<IDisposable>()) t.Dispose();
        c.Taps.Clear();
        c.Release();
    }

    // ---- sample conversion -------------------------------------------------------------------

    internal static void Decode(ReadOnlySpan<byte> src, Span<float> dst, int bits, bool isFloat)
    {
        int n = dst.Length;
        switch (bits)
        {
            case 32 when isFloat: MemoryMarshal.Cast<byte, float>(src[..(n * 4)]).CopyTo(dst); break;
            case 16:
                var s16 = MemoryMarshal.Cast<byte, short>(src[..(n * 2)]);
                for (int i = 0; i < n; i++) dst[i] = s16[i] / 32768f;
                break;
            case 8: for (int i = 0; i < n; i++) dst[i] = (src[i] - 128) / 128f; break;
            case 24: for (int i = 0; i < n; i++) dst[i] = ((src[3 * i] << 8 | src[3 * i + 1] << 16 | src[3 * i + 2] << 24) >> 8) / 8388608f; break;
            default:
                var s32 = MemoryMarshal.Cast<byte, int>(src[..(n * 4)]);
                for (int i = 0; i < n; i++) dst[i] = s32[i] / 2147483648f;
                break;
        }
    }

    internal static short ToShort(float v) => (short)Math.Clamp(MathF.Round(v * 32768f), -32768f, 32767f);

    // ---- WAV ---------------------------------------------------------------------------------

    internal record struct WavFormat(int Tag, int Chans, int Rate, int Bits, int Align, long DataLen);

    /// <summary>Reads a RIFF/WAVE header up to the start of the data chunk (no seeking).</summary>
    internal static bool ReadWavHeader(Stream s, out WavFormat fmt)
    {
        fmt = default;
        var h = new byte[12];
        if (!ReadFull(s, h) || Encoding.ASCII.GetString(h, 0, 4) != "RIFF" || Encoding.ASCII.GetString(h, 8, 4) != "WAVE")
            return false;
        bool haveFmt = false;
        var ch = new byte[8];
        while (ReadFull(s, ch))
        {
            var id = Encoding.ASCII.GetString(ch, 0, 4);
            long size = BitConverter.ToUInt32(ch, 4);
            if (id == "data")
            {
                fmt.DataLen = size is 0 or 0xFFFFFFFF ? -1 : size;
                return haveFmt && fmt.Chans is > 0 and <= 8 && fmt.Rate > 0
                    && ((fmt.Tag == 1 && fmt.Bits is 8 or 16 or 24 or 32) || (fmt.Tag == 3 && fmt.Bits == 32))
                    && fmt.Align == fmt.Chans * fmt.Bits / 8;
            }
            var body = new byte[size + (size & 1)];
            if (size > 1 << 20 || !ReadFull(s, body)) return false;
            if (id == "fmt " && size >= 16)
            {
                int tag = BitConverter.ToUInt16(body, 0);
                if (tag == 0xFFFE && size >= 26) tag = BitConverter.ToUInt16(body, 24);
                fmt = new WavFormat(tag, BitConverter.ToUInt16(body, 2), (int)BitConverter.ToUInt32(body, 4),
                    BitConverter.ToUInt16(body, 14), BitConverter.ToUInt16(body, 12), -1);
                haveFmt = true;
            }
        }
        return false;
    }

    static bool ReadFull(Stream s, byte[] b)
    {
        int got = 0;
        while (got < b.Length)
        {
            int n = s.Read(b, got, b.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    internal static byte[] WavHeader(int rate, int chans)
    {
        var b = new byte[44];
        void Put(int at, string s) => Encoding.ASCII.GetBytes(s).CopyTo(b, at);
        Put(0, "RIFF"); BitConverter.TryWriteBytes(b.AsSpan(4), 0xFFFFFFFF); Put(8, "WAVEfmt ");
        BitConverter.TryWriteBytes(b.AsSpan(16), 16); BitConverter.TryWriteBytes(b.AsSpan(20), (short)1);
        BitConverter.TryWriteBytes(b.AsSpan(22), (short)chans); BitConverter.TryWriteBytes(b.AsSpan(24), rate);
        BitConverter.TryWriteBytes(b.AsSpan(28), rate * chans * 2); BitConverter.TryWriteBytes(b.AsSpan(32), (short)(chans * 2));
        BitConverter.TryWriteBytes(b.AsSpan(34), (short)16); Put(36, "data"); BitConverter.TryWriteBytes(b.AsSpan(40), 0xFFFFFFFF);
        return b;
    }
}

/// <summary>A value that can be set at once or slid linearly over a time.</summary>
internal sealed class Attr(float value)
{
    float _v = value, _from, _to;
    long _t0;
    int _ms;

    public float Get()
    {
        if (_ms <= 0) return _v;
        long e = Environment.TickCount64 - _t0;
        if (e >= _ms) { _ms = 0; return _v = _to; }
        return _from + (_to - _from) * e / _ms;
    }

    public void Set(float v) { _v = v; _ms = 0; }
    public void Slide(float v, int ms) { _from = Get(); _to = v; _t0 = Environment.TickCount64; _ms = ms; if (ms <= 0) Set(v); }
}

/// <summary>A DSP on a channel, run in descending priority after the channel produced its data.</summary>
internal abstract class Tap
{
    public int Handle = Core.NewHandle();
    public int Priority;
    public abstract void Process(Chan c, float[] buf, int off, int frames);
}

internal sealed class VolDspTap : Tap
{
    public readonly Attr Gain = new(1f);

    public override void Process(Chan c, float[] buf, int off, int frames)
    {
        float g = Gain.Get();
        if (g == 1f) return;
        for (int i = off * c.Chans, end = (off + frames) * c.Chans; i < end; i++) buf[i] *= g;
    }
}

/// <summary>A user DSP (ChannelSetDSP): sees the block in the channel's format, float or 16-bit.</summary>
internal sealed class UserDspTap(DSPProcedure proc, IntPtr user) : Tap
{
    public override void Process(Chan c, float[] buf, int off, int frames)
    {
        int n = frames * c.Chans, at = off * c.Chans;
        if (c.Bps == 4)
        {
            var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try { proc(Handle, c.Handle, pin.AddrOfPinnedObject() + at * 4, n * 4, user); }
            finally { pin.Free(); }
            return;
        }
        var s = new short[n];
        for (int i = 0; i < n; i++) s[i] = Core.ToShort(buf[at + i]);
        var pinS = GCHandle.Alloc(s, GCHandleType.Pinned);
        try { proc(Handle, c.Handle, pinS.AddrOfPinnedObject(), n * 2, user); }
        finally { pinS.Free(); }
        for (int i = 0; i < n; i++) buf[at + i] = s[i] / 32768f;
    }
}

/// <summary>A BASS_FX PeakEQ band: an RBJ peaking biquad at fCenter, fGain dB, fBandwidth octaves (or fQ).</summary>
internal sealed class PeakEqTap : Tap
{
    double _b0 = 1, _b1, _b2, _a1, _a2;
    double[] _z = [];

    public PeakEqTap(int handle, int priority) => (Handle, Priority) = (handle, priority);

    public void Set(Fx.PeakEQParameters p, int rate)
    {
        double w0 = 2 * Math.PI * Math.Clamp(p.fCenter, 1f, rate * 0.49f) / rate, sin = Math.Sin(w0), cos = Math.Cos(w0);
        double alpha = p.fQ > 0 ? sin / (2 * p.fQ) : sin * Math.Sinh(Math.Log(2) / 2 * p.fBandwidth * w0 / sin);
        double a = Math.Pow(10, p.fGain / 40), a0 = 1 + alpha / a;
        (_b0, _b1, _b2, _a1, _a2) = ((1 + alpha * a) / a0, -2 * cos / a0, (1 - alpha * a) / a0, -2 * cos / a0, (1 - alpha / a) / a0);
    }

    public override void Process(Chan c, float[] buf, int off, int frames)
    {
        if (_z.Length != c.Chans * 2) _z = new double[c.Chans * 2];
        for (int f = off; f < off + frames; f++)
        for (int ch = 0; ch < c.Chans; ch++)
        {
            int i = f * c.Chans + ch;
            double x = buf[i], y = _b0 * x + _z[2 * ch];
            _z[2 * ch] = _b1 * x - _a1 * y + _z[2 * ch + 1];
            _z[2 * ch + 1] = _b2 * x - _a2 * y;
            buf[i] = (float)y;
        }
    }
}

internal sealed record Sync(int Handle, SyncFlags Type, long Param, SyncProcedure Proc, IntPtr User);

/// <summary>Any stream: file, URL, push, procedure, mixer or splitter.</summary>
internal abstract class Chan
{
    public readonly int Handle = Core.NewHandle();
    public int Freq, Chans, Device;
    public BassFlags Flags;
    public long Pos; // frames handed out
    public bool EndFired, Playing, Short;
    public long PlayStartTick, PlayedFrames;
    public readonly Attr Volume = new(1f);
    public readonly VolDspTap VolDsp = new();
    public readonly List<Tap> Taps = new();
    public readonly List<Sync> Syncs = new();
    public readonly Dictionary<int, (EffectType Type, IEffectParameter? Params)> Fx = new();
    public float PeakL, PeakR;
    public long PeakTick;
    // as a mixer source
    public Mixer? Owner;
    public BassFlags MixFlags;
    public float[,]? Matrix;
    public Resampler? Rs;

    protected Chan() => Taps.Add(VolDsp);

    public int Bps => (Flags & BassFlags.Float) != 0 ? 4 : 2;
    public int FrameBytes => Chans * Bps;
    public bool IsDecode => (Flags & BassFlags.Decode) != 0;
    public virtual ChannelType Type => ChannelType.Stream;
    public virtual int OrigRes => 0;
    public virtual string? FileName => null;
    public virtual long LengthFrames => -1;
    public abstract bool Ended { get; }
    public virtual bool Stalled => false;
    public virtual IntPtr Tags(TagType t) => IntPtr.Zero;

    /// <summary>Raw production: writes up to frames into buf at frame offset off; returns frames written.</summary>
    protected abstract int Fill(float[] buf, int off, int frames);

    public virtual bool Seek(long frame) => Core.Fail(Errors.NotFile, false);
    public virtual void Release() { }

    /// <summary>Produces frames through the DSP chain, meters, position and syncs.</summary>
    public int Read(float[] buf, int off, int frames)
    {
        int n = frames > 0 ? Fill(buf, off, frames) : 0;
        if (n > 0)
        {
            foreach (var t in Taps.OrderByDescending(t => t.Priority).ToList()) t.Process(this, buf, off, n);
            float l = 0, r = 0;
            for (int i = 0; i < n; i++)
            {
                int b = (off + i) * Chans;
                l = Math.Max(l, Math.Abs(buf[b]));
                r = Math.Max(r, Math.Abs(buf[b + (Chans > 1 ? 1 : 0)]));
            }
            (PeakL, PeakR, PeakTick) = (l, r, Environment.TickCount64);
            long from = Pos * FrameBytes, to = (Pos + n) * FrameBytes;
            Pos += n;
            foreach (var s in Syncs.Where(s => ((int)s.Type & 0xFFFF) == (int)SyncFlags.Position && s.Param >= from && s.Param < to).ToList())
                Fire(s);
        }
        Short = n < frames;
        if (n < frames && Ended && !EndFired)
        {
            EndFired = true;
            foreach (var s in Syncs.Where(s => ((int)s.Type & 0xFFFF) == (int)SyncFlags.End).ToList()) Fire(s);
        }
        return n;
    }

    void Fire(Sync s)
    {
        if ((s.Type & SyncFlags.Onetime) != 0) Syncs.Remove(s);
        Core.Defer(() => s.Proc(s.Handle, Handle, 0, s.User));
    }

    public bool SetPosition(long frame)
    {
        if (!Seek(frame)) return false;
        Pos = frame;
        EndFired = false;
        return true;
    }
}

/// <summary>Linear-interpolating rate converter pulling from a channel.</summary>
internal sealed class Resampler(int chans)
{
    float[] _buf = new float[4096 * chans];
    int _count;
    double _pos;

    public void Reset() { _count = 0; _pos = 0; }

    public int Read(Chan src, double ratio, float[] dst, int frames)
    {
        int produced = 0, ch = chans;
        while (produced < frames)
        {
            int i = (int)_pos;
            bool needNext = _pos > i;
            if (i >= _count || (needNext && i + 1 >= _count))
            {
                if (i > 0)
                {
                    int keep = Math.Max(0, _count - i);
                    Array.Copy(_buf, i * ch, _buf, 0, keep * ch);
                    _count = keep;
                    _pos -= i;
                }
                int want = Math.Max(64, (int)Math.Ceiling((frames - produced) * ratio) + 2);
                if ((_count + want) * ch > _buf.Length) Array.Resize(ref _buf, (_count + want) * ch * 2);
                int got = src.Read(_buf, _count, want);
                if (got <= 0) break;
                _count += got;
                continue;
            }
            float f = (float)(_pos - i);
            for (int c = 0; c < ch; c++)
            {
                float a = _buf[i * ch + c];
                dst[produced * ch + c] = needNext ? a + (_buf[(i + 1) * ch + c] - a) * f : a;
            }
            produced++;
            _pos += ratio;
        }
        return produced;
    }
}

/// <summary>A PCM WAV file, or WAV served over HTTP (fed by a background download).</summary>
internal sealed class WavStream : Chan
{
    readonly Core.WavFormat _fmt;
    readonly Stream? _file;
    readonly long _dataStart;
    readonly string? _name;
    // network: the downloaded bytes not yet decoded
    readonly object _netLock = new();
    byte[] _net = Array.Empty<byte>();
    int _netStart, _netLen;
    volatile bool _netDone;
    IntPtr _httpTags;
    readonly CancellationTokenSource _cts = new();
    long _framesRead;

    public WavStream(Stream file, Core.WavFormat fmt, string name)
    {
        (_file, _name, _dataStart) = (file, name, file.Position);
        long avail = file.Length - _dataStart;
        _fmt = fmt with { DataLen = fmt.DataLen < 0 ? avail : Math.Min(fmt.DataLen, avail) };
    }

    public WavStream(Core.WavFormat fmt, Stream body, IEnumerable<string> httpHeaders, string url)
    {
        (_fmt, _name) = (fmt, url);
        var tags = Encoding.Latin1.GetBytes(string.Concat(httpHeaders.Select(h => h + "\0")) + "\0");
        _httpTags = Marshal.AllocHGlobal(tags.Length);
        Marshal.Copy(tags, 0, _httpTags, tags.Length);
        _ = Task.Run(async () =>
        {
            var chunk = new byte[16384];
            try
            {
                int n;
                while ((n = await body.ReadAsync(chunk, _cts.Token)) > 0)
                {
                    lock (_netLock)
                    {
                        if (_netStart + _netLen + n > _net.Length)
                        {
                            var grown = new byte[Math.Max(_net.Length, (_netLen + n) * 2)];
                            Array.Copy(_net, _netStart, grown, 0, _netLen);
                            (_net, _netStart) = (grown, 0);
                        }
                        Array.Copy(chunk, 0, _net, _netStart + _netLen, n);
                        _netLen += n;
                    }
                }
            }
            catch { /* connection lost or stream freed: the stream ends with what it has */ }
            finally { _netDone = true; body.Dispose(); }
        });
    }

    bool IsNet => _file is null;
    public override ChannelType Type => (ChannelType)(0x50000 | _fmt.Tag);
    public override int OrigRes => _fmt.Bits;
    public override string? FileName => _name;
    public override long LengthFrames => _fmt.DataLen < 0 ? -1 : _fmt.DataLen / _fmt.Align;

    public override bool Ended => IsNet
        ? _netDone && _netLen < _fmt.Align || (LengthFrames >= 0 && _framesRead >= LengthFrames)
        : _framesRead >= LengthFrames || _fileEof;

    public override bool Stalled => IsNet && !Ended && _netLen < _fmt.Align;
    bool _fileEof;

    public override IntPtr Tags(TagType t) => t == TagType.HTTP ? _httpTags : IntPtr.Zero;

    protected override int Fill(float[] buf, int off, int frames)
    {
        long left = LengthFrames >= 0 ? LengthFrames - _framesRead : long.MaxValue;
        int want = (int)Math.Min(frames, left);
        if (want <= 0) return 0;
        byte[] raw;
        int bytes;
        if (IsNet)
        {
            lock (_netLock)
            {
                bytes = Math.Min(want, _netLen / _fmt.Align) * _fmt.Align;
                raw = _net.AsSpan(_netStart, bytes).ToArray();
                _netStart += bytes;
                _netLen -= bytes;
            }
        }
        else
        {
            raw = new byte[want * _fmt.Align];
            bytes = 0;
            int n;
            while (bytes < raw.Length && (n = _file!.Read(raw, bytes, raw.Length - bytes)) > 0) bytes += n;
            if (bytes < raw.Length) _fileEof = true;
            bytes -= bytes % _fmt.Align;
        }
        int got = bytes / _fmt.Align;
        Core.Decode(raw, buf.AsSpan(off * Chans, got * Chans), _fmt.Bits, _fmt.Tag == 3);
        _framesRead += got;
        return got;
    }

    public override bool Seek(long frame)
    {
        if (IsNet) return Core.Fail(Errors.NotFile, false);
        if (frame < 0 || frame > LengthFrames) return Core.Fail(Errors.Position, false);
        _file!.Position = _dataStart + frame * _fmt.Align;
        (_framesRead, _fileEof) = (frame, false);
        return true;
    }

    public override void Release()
    {
        _cts.Cancel();
        _file?.Dispose();
        if (_httpTags != IntPtr.Zero) Marshal.FreeHGlobal(_httpTags);
        _httpTags = IntPtr.Zero;
    }
}

/// <summary>A push stream: data queued with StreamPutData.</summary>
internal sealed class PushStream : Chan
{
    float[] _q = new float[8192];
    int _head, _frames;
    bool _endMarked;

    public override bool Ended => _endMarked && _frames == 0;
    public int QueuedBytes => _frames * FrameBytes;

    public void Put(ReadOnlySpan<float> samples, bool end)
    {
        int add = samples.Length / Chans;
        if ((_head + _frames + add) * Chans > _q.Length)
        {
            var grown = new float[Math.Max(_q.Length, (_frames + add) * Chans * 2)];
            Array.Copy(_q, _head * Chans, grown, 0, _frames * Chans);
            (_q, _head) = (grown, 0);
        }
        samples[..(add * Chans)].CopyTo(_q.AsSpan((_head + _frames) * Chans));
        _frames += add;
        _endMarked |= end;
    }

    protected override int Fill(float[] buf, int off, int frames)
    {
        int n = Math.Min(frames, _frames);
        Array.Copy(_q, _head * Chans, buf, off * Chans, n * Chans);
        _head += n;
        _frames -= n;
        if (_frames == 0) _head = 0;
        return n;
    }

    public override bool Seek(long frame)
    {
        if (frame != 0) return Core.Fail(Errors.Position, false);
        (_head, _frames) = (0, 0);
        return true;
    }
}

/// <summary>A stream whose data comes from a StreamProcedure.</summary>
internal sealed class ProcStream(StreamProcedure proc, IntPtr user) : Chan
{
    bool _ended;
    byte[] _raw = Array.Empty<byte>();
    GCHandle _pin;

    public override bool Ended => _ended;

    protected override int Fill(float[] buf, int off, int frames)
    {
        if (_ended) return 0;
        int len = frames * FrameBytes;
        if (_raw.Length < len)
        {
            if (_pin.IsAllocated) _pin.Free();
            _raw = new byte[len];
            _pin = GCHandle.Alloc(_raw, GCHandleType.Pinned);
        }
        int r = proc(Handle, _pin.AddrOfPinnedObject(), len, user);
        _ended = (r & unchecked((int)0x80000000)) != 0;
        int n = Math.Min(r & 0x7FFFFFFF, len) / FrameBytes;
        Core.Decode(_raw, buf.AsSpan(off * Chans, n * Chans), Bps * 8, Bps == 4);
        return n;
    }

    public override void Release() { if (_pin.IsAllocated) _pin.Free(); }
}

/// <summary>A BASSmix mixer: resamples each source to its rate and mixes through matrix and volume.</summary>
internal sealed class Mixer : Chan
{
    public readonly List<Chan> Sources = new();
    float[] _tmp = Array.Empty<float>();

    public override ChannelType Type => ChannelType.Mixer;
    /// <summary>
    /// A mixer here never ends, whatever its flags. BASSmix instead ends a mixer created with its
    /// end flag once it has no sources left playing.
    /// </summary>
    public override bool Ended => false;

    protected override int Fill(float[] buf, int off, int frames)
    {
        Array.Clear(buf, off * Chans, frames * Chans);
        int produced = 0;
        foreach (var s in Sources.ToList())
        {
            if ((s.MixFlags & BassFlags.MixerChanPause) != 0) continue;
            if (_tmp.Length < frames * s.Chans) _tmp = new float[frames * s.Chans];
            int got = s.Rs!.Read(s, (double)s.Freq / Freq, _tmp, frames);
            produced = Math.Max(produced, got);
            float v = s.Volume.Get();
            for (int f = 0; f < got; f++)
                MixFrame(s, _tmp.AsSpan(f * s.Chans, s.Chans), buf.AsSpan((off + f) * Chans, Chans), v);
        }
        return (Flags & BassFlags.MixerNonStop) != 0 ? frames : produced;
    }

    static void MixFrame(Chan s, ReadOnlySpan<float> src, Span<float> dst, float v)
    {
        int ci = src.Length, co = dst.Length;
        if (s.Matrix is { } m && (s.MixFlags & BassFlags.MixerChanMatrix) != 0)
        {
            for (int o = 0; o < Math.Min(co, m.GetLength(0)); o++)
            for (int i = 0; i < Math.Min(ci, m.GetLength(1)); i++)
                dst[o] += m[o, i] * src[i] * v;
        }
        else if (ci == 1)
        {
            for (int o = 0; o < Math.Min(2, co); o++) dst[o] += src[0] * v;
        }
        else if (ci <= co || (s.MixFlags & BassFlags.MixerChanDownMix) == 0)
        {
            for (int c = 0; c < Math.Min(ci, co); c++) dst[c] += src[c] * v;
        }
        else if (co == 1)
        {
            float sum = 0;
            foreach (var x in src) sum += x;
            dst[0] += sum / ci * v;
        }
        else
        {
            for (int c = 0; c < ci; c++) dst[c % co] += src[c] * v * (c < co ? 1f : 0.7071f);
        }
    }

    public override bool Seek(long frame)
    {
        foreach (var s in Sources) s.Rs!.Reset();
        return true;
    }
}

/// <summary>The shared buffer of a split source: read once, handed to each splitter.</summary>
internal sealed class SplitGroup(Chan src)
{
    public readonly Chan Src = src;
    public readonly List<Splitter> Splits = new();
    public float[] Buf = new float[8192 * src.Chans];
    public long Base;
    public int Count;

    public long End => Base + Count;

    public void Pull(int frames)
    {
        int ch = Src.Chans;
        if ((Count + frames) * ch > Buf.Length) Array.Resize(ref Buf, (Count + frames) * ch * 2);
        Count += Math.Max(0, Src.Read(Buf, Count, frames));
        // Keep at most 2 s (BASSmix's default split buffer): slower splitters skip ahead.
        int cap = Src.Freq * 2;
        long min = Splits.Count == 0 ? End : Splits.Min(s => s.RPos);
        long drop = Math.Max(min - Base, Count - cap);
        if (drop > 0)
        {
            Array.Copy(Buf, (int)drop * ch, Buf, 0, (Count - (int)drop) * ch);
            Count -= (int)drop;
            Base += drop;
        }
    }
}

internal sealed class Splitter : Chan
{
    public readonly SplitGroup Group;
    readonly int[]? _map;
    public long RPos;

    public Splitter(SplitGroup g, int[]? map)
    {
        (Group, _map) = (g, map);
        RPos = g.End;
    }

    public override ChannelType Type => ChannelType.Split;
    public override bool Ended => !Core.Chans.ContainsKey(Group.Src.Handle) || (Group.Src.Ended && RPos >= Group.End);

    protected override int Fill(float[] buf, int off, int frames)
    {
        if (RPos < Group.Base) RPos = Group.Base;
        if (RPos + frames > Group.End && Core.Chans.ContainsKey(Group.Src.Handle)) Group.Pull((int)(RPos + frames - Group.End));
        if (RPos < Group.Base) RPos = Group.Base;
        int n = (int)Math.Min(frames, Group.End - RPos), sc = Group.Src.Chans;
        for (int f = 0; f < n; f++)
        {
            int from = (int)(RPos - Group.Base + f) * sc;
            for (int c = 0; c < Chans; c++)
            {
                int m = _map is null ? c : _map[c];
                buf[(off + f) * Chans + c] = m >= 0 && m < sc ? Group.Buf[from + m] : 0f;
            }
        }
        RPos += n;
        return n;
    }

    public override bool Seek(long frame) { RPos = Group.End; return true; }
}

/// <summary>Plays non-decoding channels: pulls each at its real rate; the audio goes nowhere.</summary>
internal static class PlaybackClock
{
    static Thread? _thread;
    static float[] _buf = new float[8192];

    public static void Ensure()
    {
        if (_thread is not null) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "BASS stand-in playback" };
        _thread.Start();
    }

    static void Loop()
    {
        while (true)
        {
            Thread.Sleep(10);
            Core.Run(() =>
            {
                long now = Stopwatch.GetTimestamp();
                foreach (var c in Core.Chans.Values.Where(c => c.Playing).ToList())
                {
                    long due = (long)((now - c.PlayStartTick) / (double)Stopwatch.Frequency * c.Freq) - c.PlayedFrames;
                    if (due <= 0) continue;
                    if (due > c.Freq / 5) { c.PlayedFrames += due - c.Freq / 5; due = c.Freq / 5; } // a stall is skipped, not replayed
                    c.PlayedFrames += due;
                    if (_buf.Length < due * c.Chans) _buf = new float[due * c.Chans];
                    c.Read(_buf, 0, (int)due);
                    if (c.Ended) c.Playing = false;
                }
                return 0;
            });
        }
    }
}
