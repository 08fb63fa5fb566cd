using System.Buffers.Binary;
using System.Globalization;

namespace OBMENIA.AirPlay.Codec;

/// <summary>
/// ALAC codec configuration — parsed from the RTSP ANNOUNCE fmtp line
/// (or from the 24-byte `magic cookie` extra-data buffer).
///
/// The fmtp line follows the Apple SpecialInit shape:
///   `&lt;payloadType&gt; &lt;frameLength&gt; &lt;compatibleVersion&gt; &lt;bitDepth&gt; &lt;pb&gt; &lt;mb&gt; &lt;kb&gt;
///    &lt;numChannels&gt; &lt;maxRun&gt; &lt;maxFrameBytes&gt; &lt;avgBitRate&gt; &lt;sampleRate&gt;`
/// </summary>
internal readonly record struct AlacConfig(
    uint FrameLength,         // 4096 by default; up to 16384
    byte CompatibleVersion,   // always 0 in practice
    byte BitDepth,            // 16 (the only mode AirPlay audio uses)
    byte Pb,                  // Rice parameter history multiplier (40)
    byte Mb,                  // adaptive Golomb running-mean divisor (10)
    byte Kb,                  // Golomb K parameter (14)
    byte NumChannels,         // 1 (mono) or 2 (stereo)
    ushort MaxRun,            // 255
    uint MaxFrameBytes,
    uint AvgBitRate,
    uint SampleRate)
{
    /// <summary>Cap on FrameLength (16384). Anything bigger implies a malformed negotiation.</summary>
    internal const uint MaxFrameLength = 16384;

    /// <summary>
    /// Shared by both parse paths. It rejects a frame length of 0 or above 16384 and any channel
    /// count other than 1 or 2. This keeps decoder buffers sized from FrameLength bounded.
    /// </summary>
    private static void Validate(uint frameLength, byte numChannels)
    {
        if (frameLength > MaxFrameLength || frameLength == 0)
            throw new FormatException($"ALAC frameLength {frameLength} out of range (1..{MaxFrameLength})");
        if (numChannels is 0 or > 2)
            throw new FormatException($"ALAC numChannels {numChannels} out of range (1..2)");
    }

    public static AlacConfig ParseFmtp(string fmtpValue)
    {
        var tokens = fmtpValue.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Token 0 (the payload type) is never read, so the fields start at index 1. uint.Parse
        // throws on non-numeric or negative tokens, and throws OverflowException above uint range.
        uint U(int i) => uint.Parse(tokens[i], CultureInfo.InvariantCulture);
        if (tokens.Length < 12) throw new FormatException($"fmtp needs 12 values, got {tokens.Length}");
        // The narrowing casts are unchecked and never throw: a bitDepth token of 300 becomes 44
        // (300 - 256). Only FrameLength and NumChannels are range-checked afterwards.
        var cfg = new AlacConfig(U(1), (byte)U(2), (byte)U(3), (byte)U(4), (byte)U(5), (byte)U(6),
                                       (byte)U(7), (ushort)U(8), U(9), U(10), U(11));
        Validate(cfg.FrameLength, cfg.NumChannels);
        return cfg;
    }

    /// <summary>
    /// Cookie layout, all big-endian: 4-byte frameLength, six single bytes, 2-byte maxRun, then
    /// three 4-byte fields. Bytes past offset 24 are ignored.
    /// </summary>
    public static AlacConfig FromCookie(ReadOnlySpan<byte> c)
    {
        if (c.Length < 24) throw new FormatException("ALAC cookie must be 24 bytes");
        var cfg = new AlacConfig(
            BinaryPrimitives.ReadUInt32BigEndian(c[..4]),
            c[4], c[5], c[6], c[7], c[8], c[9],
            BinaryPrimitives.ReadUInt16BigEndian(c[10..12]),
            BinaryPrimitives.ReadUInt32BigEndian(c[12..16]),
            BinaryPrimitives.ReadUInt32BigEndian(c[16..20]),
            BinaryPrimitives.ReadUInt32BigEndian(c[20..24]));
        Validate(cfg.FrameLength, cfg.NumChannels);
        return cfg;
    }
}
