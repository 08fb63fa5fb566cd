// Stand-in for the BASSWASAPI add-on of the BASS audio library (ManagedBass.Wasapi): one output endpoint whose
// clock thread calls the WasapiProcedure at the real rate (the audio goes nowhere), and its loopback input,
// which captures what that output played.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ManagedBass.Wasapi;

[Flags]
public enum WasapiInitFlags { Shared = 0, Exclusive = 0x1, Buffer = 0x4, EventDriven = 0x10, Raw = 0x80 }

public enum WasapiFormat { Unknown = -1, Float = 0, Bit8, Bit16, Bit24, Bit32 }

public enum WasapiNotificationType { Enabled = 0, Disabled = 1, DefaultOutput = 2, DefaultInput = 3 }

public delegate int WasapiProcedure(IntPtr Buffer, int Length, IntPtr User);
public delegate void WasapiNotifyProcedure(WasapiNotificationType Notify, int Device, IntPtr User);

public struct WasapiDeviceInfo
{
    public string Name { get; internal set; }
    public int MixFrequency { get; internal set; }
    public int MixChannels { get; internal set; }
    public bool IsDefault { get; internal set; }
    public bool IsEnabled { get; internal set; }
    public bool IsInput { get; internal set; }
    public bool IsLoopback { get; internal set; }
    public bool IsInitialized { get; internal set; }
}

public struct WasapiInfo
{
    public WasapiInitFlags InitFlags { get; internal set; }
    public int Frequency { get; internal set; }
    public int Channels { get; internal set; }
    public WasapiFormat Format { get; internal set; }
    public int BufferLength { get; internal set; }
}

public static class BassWasapi
{
    const int MixFreq = 48000, MixChans = 2;

    sealed class Endpoint(bool loopback)
    {
        public readonly bool Loopback = loopback;
        public bool Init, Started;
        public int Freq, Chans, Generation;
        public float Buffer, Period;
        public WasapiInitFlags Flags;
        public WasapiProcedure? Proc;
        public IntPtr User;
        public PushStream? Played; // output: what it played, for the loopback capture
        public Resampler? Rs;
    }

    static readonly Endpoint[] Endpoints = [new(false), new(true)];
    [ThreadStatic] static int? _current;
    static WasapiNotifyProcedure? _notify;

    static int Resolve() => _current is int c && Endpoints[c].Init ? c : Array.FindIndex(Endpoints, e => e.Init);

    public static int DeviceCount
    {
        get
        {
            int i = 0;
            while (GetDeviceInfo(i, out _)) i++;
            return i;
        }
    }

    public static bool GetDeviceInfo(int Device, out WasapiDeviceInfo Info)
    {
        var (ok, info) = Core.Run(() => Device < 0 || Device >= Endpoints.Length
            ? Core.Fail(Errors.Device, (false, default(WasapiDeviceInfo)))
            : Core.Ok((true, new WasapiDeviceInfo
            {
                Name = "Speakers (OBMENIA Stand-in Audio)", MixFrequency = MixFreq, MixChannels = MixChans, IsDefault = true,
                IsEnabled = true, IsInput = Endpoints[Device].Loopback, IsLoopback = Endpoints[Device].Loopback,
                IsInitialized = Endpoints[Device].Init,
            })));
        Info = info;
        return ok;
    }

    public static WasapiDeviceInfo GetDeviceInfo(int Device)
    {
        if (!GetDeviceInfo(Device, out var info)) throw new BassException();
        return info;
    }

    /// <summary>Float output up to 8 channels at 44.1/48/88.2/96 kHz in exclusive mode; the mix format in shared mode.</summary>
    public static WasapiFormat CheckFormat(int Device, int Frequency, int Channels, WasapiInitFlags Flags) => Core.Run(() =>
    {
        if (Device < 0 || Device >= Endpoints.Length) return Core.Fail(Errors.Device, WasapiFormat.Unknown);
        bool ok = (Flags & WasapiInitFlags.Exclusive) != 0
            ? Frequency is 44100 or 48000 or 88200 or 96000 && Channels is >= 1 and <= 8
            : Frequency == MixFreq && Channels == MixChans;
        return ok ? Core.Ok(WasapiFormat.Float) : Core.Fail(Errors.SampleFormat, WasapiFormat.Unknown);
    });

    /// <summary>
    /// The procedure is stored but never called in this stub, and User is ignored. In BASSWASAPI,
    /// SetNotify's procedure is called when devices are added, removed or change default.
    /// </summary>
    public static bool SetNotify(WasapiNotifyProcedure? Procedure, IntPtr User = default)
        => Core.Run(() => { _notify = Procedure; return Core.Ok(true); });

    public static int CurrentDevice
    {
        get => Core.Run(() => Resolve() is var d and >= 0 ? Core.Ok(d) : Core.Fail(Errors.Init, -1));
        set
        {
            var ok = Core.Run(() =>
            {
                if (value < 0 || value >= Endpoints.Length) return Core.Fail(Errors.Device, false);
                if (!Endpoints[value].Init) return Core.Fail(Errors.Init, false);
                _current = value;
                return Core.Ok(true);
            });
            if (!ok) throw new BassException();
        }
    }

    public static bool Init(int Device, int Frequency = 0, int Channels = 0, WasapiInitFlags Flags = WasapiInitFlags.Shared,
        float Buffer = 0, float Period = 0, WasapiProcedure? Procedure = null, IntPtr User = default) => Core.Run(() =>
    {
        if (Device == -1) Device = 0;
        // Only -1 (default output) and -3 (default loopback) are mapped here. In BASSWASAPI, -2
        // selects the default input device; in this stub it stays -2 and fails with a device
        // error.
        if (Device == -3) Device = 1;
        if (Device < 0 || Device >= Endpoints.Length) return Core.Fail(Errors.Device, false);
        var e = Endpoints[Device];
        if (e.Init) return Core.Fail(Errors.Already, false);
        if (e.Loopback && (Procedure is null || (Flags & WasapiInitFlags.Exclusive) != 0)) return Core.Fail(Errors.Parameter, false);
        if ((Flags & WasapiInitFlags.Buffer) != 0 && Bass.Resolve() < 0) return Core.Fail(Errors.Init, false);
        int freq = Frequency == 0 ? MixFreq : Frequency, chans = Channels == 0 ? MixChans : Channels;
        if ((Flags & WasapiInitFlags.Exclusive) != 0 && CheckFormat(Device, freq, chans, Flags) == WasapiFormat.Unknown) return false;
        (e.Init, e.Freq, e.Chans, e.Flags, e.Buffer, e.Period, e.Proc, e.User) = (true, freq, chans, Flags, Buffer, Period, Procedure, User);
        e.Played = e.Loopback ? null : new PushStream { Freq = freq, Chans = chans, Flags = BassFlags.Float | BassFlags.Decode };
        e.Rs = new Resampler(chans);
        _current = Device;
        return Core.Ok(true);
    });

    public static bool Start() => Core.Run(() =>
    {
        int d = Resolve();
        if (d < 0) return Core.Fail(Errors.Init, false);
        var e = Endpoints[d];
        if (!e.Started && e.Proc is not null)
        {
            e.Started = true;
            int gen = ++e.Generation;
            new Thread(() => Clock(e, gen)) { IsBackground = true, Name = "WASAPI stand-in clock" }.Start();
        }
        e.Started = true;
        return Core.Ok(true);
    });

    /// <summary>
    /// Reset is ignored by this stub. BASSWASAPI's Stop with Reset true also flushes the device
    /// buffer.
    /// </summary>
    public static bool Stop(bool Reset = true) => Core.Run(() =>
    {
        int d = Resolve();
        if (d < 0) return Core.Fail(Errors.Init, false);
        var e = Endpoints[d];
        if (!e.Started) return Core.Fail(Errors.Start, false);
        e.Started = false;
        e.Generation++;
        return Core.Ok(true);
    });

    public static bool Free() => Core.Run(() =>
    {
        int d = Resolve();
        if (d < 0) return Core.Fail(Errors.Init, false);
        var e = Endpoints[d];
        (e.Init, e.Started, e.Proc, e.Played) = (false, false, null, null);
        e.Generation++;
        return Core.Ok(true);
    });

    public static bool IsStarted => Core.Run(() => Resolve() is var d and >= 0 ? Core.Ok(Endpoints[d].Started) : Core.Fail(Errors.Init, false));

    public static bool GetInfo(out WasapiInfo Info)
    {
        var (ok, info) = Core.Run(() =>
        {
            int d = Resolve();
            if (d < 0) return Core.Fail(Errors.Init, (false, default(WasapiInfo)));
            var e = Endpoints[d];
            float buffer = e.Buffer > 0 ? e.Buffer : 0.1f;
            return Core.Ok((true, new WasapiInfo
            {
                InitFlags = e.Flags, Frequency = e.Freq, Channels = e.Chans, Format = WasapiFormat.Float,
                BufferLength = (int)(buffer * e.Freq) * e.Chans * 4,
            }));
        });
        Info = info;
        return ok;
    }

    /// <summary>Calls the endpoint's procedure every period with the frames that real time has made due.</summary>
    static void Clock(Endpoint e, int generation)
    {
        int periodMs = Math.Clamp((int)(e.Period * 1000), 3, 100);
        if (e.Period <= 0) periodMs = 10;
        var sw = Stopwatch.StartNew();
        long done = 0;
        float[] frames = Array.Empty<float>();
        while (true)
        {
            Thread.Sleep(periodMs);
            WasapiProcedure? proc = null;
            IntPtr user = default;
            int due = 0, chans = 0;
            Core.Run(() =>
            {
                if (e.Generation != generation || !e.Started) return 0;
                (proc, user, chans) = (e.Proc, e.User, e.Chans);
                long total = (long)(sw.Elapsed.TotalSeconds * e.Freq);
                if (total - done > e.Freq / 5) done = total - e.Freq / 5; // an overrun is dropped, not replayed
                due = (int)(total - done);
                done = total;
                if (frames.Length < due * chans) frames = new float[due * chans];
                Array.Clear(frames, 0, due * chans);
                if (e.Loopback && Endpoints[0] is { Started: true, Played: { } played })
                {
                    var tmp = new float[due * played.Chans];
                    int got = e.Rs!.Read(played, (double)played.Freq / e.Freq, tmp, due);
                    for (int f = 0; f < got; f++)
                    for (int c = 0; c < Math.Min(chans, played.Chans); c++)
                        frames[f * chans + c] = tmp[f * played.Chans + c];
                }
                return 0;
            });
            if (proc is null) return;
            if (due <= 0) continue;
            int bytes = due * chans * 4;
            var pin = GCHandle.Alloc(frames, GCHandleType.Pinned);
            int filled;
            try { filled = proc(pin.AddrOfPinnedObject(), bytes, user); }
            catch { filled = 0; }
            finally { pin.Free(); }
            if (!e.Loopback && filled > 0)
                Core.Run(() =>
                {
                    if (e.Played is { } p && Endpoints[1].Started) p.Put(frames.AsSpan(0, Math.Min(filled, bytes) / 4), false);
                    return 0;
                });
        }
    }
}
