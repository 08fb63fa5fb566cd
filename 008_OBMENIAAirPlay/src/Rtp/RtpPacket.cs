using System.Buffers.Binary;

namespace OBMENIA.AirPlay.Rtp;

/// <summary>
/// Minimal RTP/NTP framing helpers for the RAOP path. The marker bit (bit 7 of the second byte)
/// may be set, so the payload type is always masked with 0x7F when reading.
/// </summary>
static class RtpPacket
{
    public const int HeaderLength = 12;

    public const byte PtAudio = 96;

    public const byte PtTimingRequest = 82;

    public const byte PtTimingReply = 83;

    public const byte PtSync = 84;

    public const byte PtRetransmitRequest = 85;

    public const byte PtRetransmitReply = 86;

    /// <returns>payload type in the low 7 bits, or -1 if the datagram is too short.</returns>
    public static int PayloadType(ReadOnlySpan<byte> pkt) =>
        pkt.Length < 4 ? -1 : pkt[1] & 0x7F;

    public static ushort Seq(ReadOnlySpan<byte> pkt) => BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(2, 2));

    public static uint Timestamp(ReadOnlySpan<byte> pkt) => BinaryPrimitives.ReadUInt32BigEndian(pkt.Slice(4, 4));

    /// <summary>
    /// Builds an 8-byte RAOP lost-packet request: 0x80, PT 85 with the marker bit (0xD5),
    /// the request's own sequence, then the missing-range start and count.
    /// </summary>
    public static byte[] BuildRetransmitRequest(ushort reqSeq, ushort firstMissing, ushort count)
    {
        var r = new byte[] { 0x80, 0xD5, 0, 0, 0, 0, 0, 0 };

        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(2), reqSeq);

        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(4), firstMissing);

        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(6), count);

        return r;
    }

    /// <summary>
    /// Builds the 32-byte timing request: 0x80, PT 82 with the marker bit (0xD2), sequence 7,
    /// then the 64-bit transmit timestamp at offset 24. All other bytes are zero.
    /// </summary>
    public static byte[] BuildTimingRequest(ulong ntpNow)
    {
        var msg = new byte[32];
        msg[0] = 0x80;
        // 0x80 | 82 = 0xD2: the marker bit plus the timing-request type.
        msg[1] = 0x80 | PtTimingRequest;
        msg[3] = 7;
        BinaryPrimitives.WriteUInt64BigEndian(msg.AsSpan(24), ntpNow);
        return msg;
    }

    /// <summary>Converts to a 64-bit NTP timestamp: seconds since 1900 as 32.32 fixed-point.</summary>
    public static ulong ToNtp(DateTimeOffset utc)
    {
        var span = utc - new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var seconds = (ulong)(span.Ticks / TimeSpan.TicksPerSecond);
        // Sub-second ticks scaled to a 2^32 fraction: half a second, 5,000,000 ticks, gives
        // 0x80000000.
        var fraction = ((ulong)(span.Ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
        return (seconds << 32) | fraction;
    }
}
