namespace OBMENIA.AirPlay.Codec;

/// <summary>
/// Big-endian (most significant bit first) bit reader over one ALAC packet. Reading or advancing
/// past the last bit throws <see cref="AlacDecodeException"/>.
/// </summary>
internal ref struct AlacBitBuffer(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;

    public int BitIndex { get; private set; }

    public readonly int BitCount => _data.Length * 8;

    /// <summary>Reads up to 16 bits.</summary>
    public uint Read(int bits)
    {
        Require(bits);
        uint value = 0;
        for (var done = 0; done < bits;)
        {
            var offset = BitIndex & 7;
            var take = Math.Min(8 - offset, bits - done);
            var chunk = (uint)(_data[BitIndex >> 3] >> (8 - offset - take)) & ((1u << take) - 1);
            value = (value << take) | chunk;
            BitIndex += take;
            done += take;
        }
        return value;
    }

    /// <summary>Reads up to 8 bits.</summary>
    public uint ReadSmall(int bits) => Read(bits);

    public uint ReadOne() => Read(1);

    public void Advance(int bits)
    {
        Require(bits);
        BitIndex += bits;
    }

    public void ByteAlign() => BitIndex = (BitIndex + 7) & ~7;

    private readonly void Require(int bits)
    {
        if (bits < 0 || BitIndex + (long)bits > BitCount)
            throw new AlacDecodeException("ALAC packet is truncated");
    }
}
