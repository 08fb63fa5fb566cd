using System.Runtime.InteropServices;
using OBMENIA.AirPlay.Codec;

namespace OBMENIA.Tests.AirPlay;

public sealed class AlacDecoderTests
{
    /// <summary>
    /// One stereo packet from ffmpeg's ALAC encoder (4096-frame configuration, a partial frame of
    /// 352 frames: adaptive Golomb residuals, zero runs, prediction and stereo unmixing) made from
    /// <see cref="EncodedSignal"/>; the cookie is the encoder's ALACSpecificConfig.
    /// </summary>
    private const string Cookie = "000010000010280A0E02000000004004001588800000AC44";
    private const string Packet =
        "IAAQAAACwD4CEQwBDf/h/9n/2//Z/5IRDAET/9v/3f/b/93/ivzf8D4njn510f0yhdTfeXuf8h5n6/6R4r/KWL8kYk2Jw+5v5Z4c" +
        "6T5a5Jt9+jKajOF0gHMXWaq2Sd4qXWat1+RBdibE6KhOry1SpJE63kRKTTW/aAwx+DyQ4zThm9JqTUzn7kt+5ElRLCUxW3Qpi4eS" +
        "Oa2Ojb/tFHkTC3OGQhbQQhon7PwORl/f4dxlJw/X3kI3LstWlKare6/8u4alQcb82GdtQ2lX9WTrXH+Yb5BIRsrJ8QOftvzhO1DW" +
        "vBX/g33gqbDCsDhPQJTWZTEUy1Y3+hscx+SeKl/r/HetJUmuSpU/zVhmFTlxAsdkOsJ5m+K5giaQP/B8fD0Z1nj1oXrScpLkOW4A" +
        "BL+uLAD0scKsk9KzdI1NT1E8H/6PvYZg/00xB23PNXwVEFExcKn+fc1Q5MuL2MPJg6R5OUTUNHz+cMnQtCqVWTvDBKwLTURSpAf+" +
        "jrkIEP8yMrekhMm+Q4cg4LYg/8HcMQ35v+B9r7jzv8Cwlk7ZXw59+ea9q8xc89jfn2gTFTtn7cHrblfnzdTBvAnO38BCLGGPdBON" +
        "e+2SNIrSYR2Epp+BSMB5CkgiaZKUko5cSEVboqR4/JqLIYAwI5TynkFJyMkBpUOr+py6IYdqbkG8VHIXNrGBZ35/he2QqGq56Jgh" +
        "BJu4/PiosGjz/ie+gbnS18xhZbls4BOGrJd/wvhWLaFvjIpt4BLer6qsibv8cY/h4q6p2Okch6MuKwqcjC5f9mYxkKN87qxWEUs0" +
        "UFbFHwZ/mPB8Dy1iNhveBYy3Us5z7LP+qMXw8AWPWkuQJXnOZqOkGZ4x/8HgMZSaKuX2YuyJWmSU4imWYf9QaJhmPc6ta+TRSlaE" +
        "QGkqS/9p5MjyjLd788zh7DRGTHDxKwn/tSzRjDbCja/iMSpphuTYtJf/b1qDYQVldTecAvqWAhuiOW/9mY1iaHqw6/8zjXFkhShM" +
        "cSQt/wkfzg==";

    [Fact]
    public void Compressed_frame_decodes_to_the_encoded_pcm()
    {
        var decoder = new AlacDecoder(AlacConfig.FromCookie(Convert.FromHexString(Cookie)));
        var pcm = new byte[4096 * 4];

        var frames = decoder.Decode(Convert.FromBase64String(Packet), pcm);

        Assert.Equal(352, frames);
        Assert.Equal(MemoryMarshal.AsBytes(EncodedSignal().AsSpan()).ToArray(), pcm[..(352 * 4)]);
    }

    [Fact]
    public void Truncated_frame_raises_AlacDecodeException()
    {
        var decoder = new AlacDecoder(AlacConfig.ParseFmtp("96 352 0 16 40 10 14 2 255 0 0 44100"));
        var frame = AlacTestFrames.Uncompressed(new short[704]);

        Assert.Throws<AlacDecodeException>(() => decoder.Decode(frame.AsSpan(0, frame.Length / 2), new byte[352 * 4]));
    }

    /// <summary>96 silent frames, then a sawtooth on the left and half of it plus noise on the right.</summary>
    private static short[] EncodedSignal()
    {
        var samples = new short[352 * 2];
        uint seed = 1;
        for (var i = 96; i < 352; i++)
        {
            var left = (i - 96) * 300 % 4000 - 2000;
            seed = seed * 1103515245 + 12345;
            samples[2 * i] = (short)left;
            samples[2 * i + 1] = (short)((left >> 1) + (int)((seed >> 16) & 127) - 64);
        }
        return samples;
    }
}

/// <summary>Builds uncompressed (escape) ALAC stereo frames, as a sender may send them.</summary>
internal static class AlacTestFrames
{
    public static byte[] Uncompressed(ReadOnlySpan<short> interleaved)
    {
        var bytes = new byte[(3 + 4 + 12 + 4 + interleaved.Length * 16 + 3 + 7) / 8];
        var bit = 0;
        void Write(int value, int count)
        {
            for (var i = count - 1; i >= 0; i--, bit++)
                if (((value >> i) & 1) != 0)
                    bytes[bit >> 3] |= (byte)(0x80 >> (bit & 7));
        }

        // Channel pair element, instance 0, 12 reserved bits, flags: escape (uncompressed).
        Write(1, 3);
        Write(0, 4);
        Write(0, 12);
        Write(1, 4);
        foreach (var sample in interleaved)
            Write(sample, 16);
        Write(7, 3); // END
        return bytes;
    }
}
