// Stand-in for the BASSloud add-on of the BASS audio library (ManagedBass.Loud): an EBU R128 "current"
// loudness meter (K-weighted, in LUFS) running as a DSP on the channel. Flags: LOWORD = mode, HIWORD = ms.
namespace ManagedBass.Loud;

public static class BassLoud
{
    /// <summary>Starts a meter keeping HIWORD(Flags) ms of history (default 3000).</summary>
    public static int Start(int Handle, BassFlags Flags, int Priority) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } c) return Core.Fail(Errors.Handle, 0);
        var m = new LoudnessMeter(c, (int)((uint)Flags >> 16), Priority);
        c.Taps.Add(m);
        return Core.Ok(m.Handle);
    });

    /// <summary>Stops a meter, or every meter on a channel.</summary>
    public static bool Stop(int Handle) => Core.Run(() =>
    {
        int removed = Core.Get(Handle) is { } c
            ? c.Taps.RemoveAll(t => t is LoudnessMeter)
            : Core.Chans.Values.Sum(ch => ch.Taps.RemoveAll(t => t.Handle == Handle && t is LoudnessMeter));
        return removed > 0 ? Core.Ok(true) : Core.Fail(Errors.Handle, false);
    });

    /// <summary>The loudness of the latest HIWORD(Mode) ms; only the "current" mode (LOWORD 0) is measured.</summary>
    public static bool GetLevel(int Handle, BassFlags Mode, ref float Level)
    {
        var (ok, level) = Core.Run(() =>
        {
            var m = Core.Chans.Values.SelectMany(c => c.Taps).OfType<LoudnessMeter>().FirstOrDefault(t => t.Handle == Handle);
            if (m is null) return Core.Fail(Errors.Handle, (false, 0f));
            if (((uint)Mode & 0xFFFF) != 0) return Core.Fail(Errors.NotAvailable, (false, 0f));
            int ms = (int)((uint)Mode >> 16);
            if (ms > m.HistoryMs) return Core.Fail(Errors.Parameter, (false, 0f));
            return Core.Ok((true, m.Current(ms == 0 ? m.HistoryMs : ms)));
        });
        if (ok) Level = level;
        return ok;
    }
}

internal sealed class LoudnessMeter : Tap
{
    public readonly int HistoryMs;
    readonly Chan _ch;
    readonly double[] _shelf, _highPass; // b0 b1 b2 a1 a2
    readonly double[] _state;            // per channel: z1, z2 of each stage
    readonly Queue<(int Frames, double Energy)> _blocks = new();
    long _frames;

    public LoudnessMeter(Chan ch, int historyMs, int priority)
    {
        (_ch, HistoryMs, Priority) = (ch, historyMs > 0 ? historyMs : 3000, priority);
        double fs = ch.Freq;
        // ITU-R BS.1770 K-weighting: a high shelf (+4 dB above ~1.7 kHz) then a ~38 Hz high pass.
        double k = Math.Tan(Math.PI * 1681.974450955533 / fs), q = 0.7071752369554196;
        double vh = Math.Pow(10, 3.999843853973347 / 20), vb = Math.Pow(vh, 0.4996667741545416), a0 = 1 + k / q + k * k;
        _shelf = [(vh + vb * k / q + k * k) / a0, 2 * (k * k - vh) / a0, (vh - vb * k / q + k * k) / a0, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0];
        k = Math.Tan(Math.PI * 38.13547087602444 / fs);
        q = 0.5003270373238773;
        a0 = 1 + k / q + k * k;
        _highPass = [1, -2, 1, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0];
        _state = new double[ch.Chans * 4];
    }

    static double Biquad(double[] f, double[] s, int at, double x)
    {
        double y = f[0] * x + s[at];
        s[at] = f[1] * x - f[3] * y + s[at + 1];
        s[at + 1] = f[2] * x - f[4] * y;
        return y;
    }

    public override void Process(Chan c, float[] buf, int off, int frames)
    {
        double energy = 0;
        for (int f = 0; f < frames; f++)
        for (int ch = 0; ch < _ch.Chans; ch++)
        {
            double y = Biquad(_highPass, _state, ch * 4 + 2, Biquad(_shelf, _state, ch * 4, buf[(off + f) * _ch.Chans + ch]));
            energy += y * y;
        }
        _blocks.Enqueue((frames, energy));
        _frames += frames;
        long keep = (long)HistoryMs * _ch.Freq / 1000;
        while (_blocks.Count > 1 && _frames - _blocks.Peek().Frames >= keep) _frames -= _blocks.Dequeue().Frames;
    }

    /// <summary>LUFS over the newest ms of audio; -infinity for silence or no audio yet.</summary>
    public float Current(int ms)
    {
        long need = (long)ms * _ch.Freq / 1000, frames = 0;
        double energy = 0;
        foreach (var (n, e) in _blocks.Reverse())
        {
            if (frames >= need) break;
            frames += n;
            energy += e;
        }
        return frames == 0 || energy <= 0 ? float.NegativeInfinity : (float)(-0.691 + 10 * Math.Log10(energy / frames));
    }
}
