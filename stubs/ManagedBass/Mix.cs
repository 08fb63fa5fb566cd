// Stand-in for the BASSmix add-on of the BASS audio library (ManagedBass.Mix): mixers and splitters.
namespace ManagedBass.Mix;

public static class BassMix
{
    const BassFlags SourceFlags = BassFlags.MixerChanPause | BassFlags.MixerChanMatrix | BassFlags.MixerChanBuffer
        | BassFlags.MixerChanDownMix | BassFlags.MixerChanNoRampin;

    /// <summary>A float-processing mixer; with <see cref="BassFlags.MixerNonStop"/> it yields silence when its sources give nothing.</summary>
    public static int CreateMixerStream(int Frequency, int Channels, BassFlags Flags)
        => Core.Run(() => Bass.NewStream(new Mixer(), Frequency, Channels, Flags));

    public static bool MixerAddChannel(int Handle, int Channel, BassFlags Flags) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not Mixer m || Core.Get(Channel) is not { } c) return Core.Fail(Errors.Handle, false);
        if (!c.IsDecode) return Core.Fail(Errors.Decode, false);
        if (c.Owner is not null || c == m) return Core.Fail(Errors.Already, false);
        (c.Owner, c.MixFlags, c.Matrix, c.Rs) = (m, Flags & SourceFlags, null, new Resampler(c.Chans));
        m.Sources.Add(c);
        return Core.Ok(true);
    });

    public static bool MixerRemoveChannel(int Handle) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { Owner: { } m } c) return Core.Fail(Errors.Handle, false);
        m.Sources.Remove(c);
        c.Owner = null;
        return Core.Ok(true);
    });

    /// <summary>Sets/clears the mixer-source flags under Mask and returns them (Mask 0 = query).</summary>
    public static BassFlags ChannelFlags(int Handle, BassFlags Flags, BassFlags Mask) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { Owner: not null } c) return Core.Fail(Errors.Handle, unchecked((BassFlags)0xFFFFFFFF));
        Mask &= SourceFlags;
        c.MixFlags = (c.MixFlags & ~Mask) | (Flags & Mask);
        return Core.Ok(c.MixFlags);
    });

    /// <summary>The mixing matrix of a source: [mixer channel, source channel].</summary>
    public static bool ChannelSetMatrix(int Handle, float[,] Matrix) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { Owner: not null } c) return Core.Fail(Errors.Handle, false);
        c.Matrix = (float[,])Matrix.Clone();
        return Core.Ok(true);
    });

    /// <summary>A splitter on a decoding source; ChannelMap (ended by -1) picks the source channel of each output channel.</summary>
    public static int CreateSplitStream(int Handle, BassFlags Flags, int[]? ChannelMap) => Core.Run(() =>
    {
        if (Core.Get(Handle) is not { } src) return Core.Fail(Errors.Handle, 0);
        if (!src.IsDecode) return Core.Fail(Errors.Decode, 0);
        var map = ChannelMap?.TakeWhile(i => i >= 0).ToArray();
        var group = Core.Chans.Values.OfType<Splitter>().FirstOrDefault(s => s.Group.Src == src)?.Group ?? new SplitGroup(src);
        var sp = new Splitter(group, map);
        int handle = Bass.NewStream(sp, src.Freq, map?.Length ?? src.Chans, Flags | (src.Flags & BassFlags.Float));
        if (handle != 0) group.Splits.Add(sp);
        sp.Device = src.Device;
        return handle;
    });

    /// <summary>Drops what the splitter had buffered: it goes on from the source's current position.</summary>
    public static bool SplitStreamReset(int Handle) => Core.Run(() =>
        Core.Get(Handle) is Splitter s ? s.Seek(0) && Core.Ok(true) : Core.Fail(Errors.Handle, false));

    public static int SplitStreamGetSource(int Handle) => Core.Run(() =>
        Core.Get(Handle) is Splitter s ? Core.Ok(s.Group.Src.Handle) : Core.Fail(Errors.Handle, 0));
}
