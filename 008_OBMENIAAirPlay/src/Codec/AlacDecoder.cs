/*
 * Decodes one ALAC frame per Decode call into interleaved 16-bit PCM. Decode walks 3-bit element
 * tags in the packet through one AlacBitBuffer that every helper takes by ref, so all reads
 * advance one shared position. Single-channel elements go to DecodeMono, channel pairs go to
 * DecodeStereoPair, and data-stream and fill elements are skipped. Each element decoder reads its
 * header, then either entropy-decodes residuals with AlacAdaptiveGolomb and rebuilds samples with
 * AlacPredictor, or reads raw samples, before writing into the output at a stride. The scratch
 * arrays are fields reused by every call, so concurrent Decode calls on one instance would share
 * them.
 */
using System.Runtime.InteropServices;

namespace OBMENIA.AirPlay.Codec;

/// <summary>
/// Signals malformed packet content, kept apart from the ArgumentException the constructor throws
/// for configurations it does not support.
/// </summary>
internal sealed class AlacDecodeException : Exception
{
    public AlacDecodeException(string message) : base(message) { }
}

/// <summary>
/// 16-bit ALAC frame decoder (port of alac.c decode_frame()).
///
/// One instance handles ONE session; <see cref="Decode"/> reads one ALAC frame
/// from a packet (which may contain multiple SCE/CPE elements, DSEs, fill bytes,
/// or other AAC-style ALU elements we just skip) and writes interleaved PCM.
///
/// per-buffer scratch is allocated once at construction.
/// </summary>
internal sealed class AlacDecoder
{
    public AlacConfig Config { get; }

    // AAC-style element IDs (3-bit).
    private const int IdSce = 0;   // single channel element
    private const int IdCpe = 1;   // channel pair element
    private const int IdCce = 2;   // coupling channel element   (never sent by AirPlay)
    private const int IdLfe = 3;   // LFE
    private const int IdDse = 4;   // data stream element
    private const int IdPce = 5;   // program config element
    private const int IdFil = 6;   // fill element
    private const int IdEnd = 7;   // end of frame

    /// <summary>
    /// Reconstructed samples for the first and second channel of an element, held before they are
    /// written out. They are sized to FrameLength, and that size bounds n because longer partial
    /// frames are rejected.
    /// </summary>
    private readonly int[] _mixU;
    private readonly int[] _mixV;
    /// <summary>
    /// Residuals from DynDecomp; when the prediction mode is not 0, the first-order pass overwrites
    /// them in place.
    /// </summary>
    private readonly int[] _predictor;
    /// <summary>
    /// Holds 32 entries because the coefficient count is a 5-bit field (at most 31). UnpcBlock
    /// adapts these values in place, and each frame rereads only the first nActive of them.
    /// </summary>
    private readonly short[] _coefsU = new short[32];
    private readonly short[] _coefsV = new short[32];

    /// <summary>
    /// Repeats the FrameLength check from AlacConfig because a config can also be built directly
    /// through the record constructor.
    /// </summary>
    public AlacDecoder(AlacConfig config)
    {
        if (config.BitDepth != 16)
            throw new ArgumentException("Only 16-bit ALAC is supported", nameof(config));
        if (config.NumChannels is not (1 or 2))
            throw new ArgumentException("Only mono/stereo ALAC is supported", nameof(config));
        if (config.FrameLength == 0)
            throw new ArgumentException("ALAC frame length must be non-zero", nameof(config));

        Config = config;
        // All three buffers get FrameLength ints, so 4096 gives three 4096-int arrays.
        _mixU = new int[(int)config.FrameLength];
        _mixV = new int[(int)config.FrameLength];
        _predictor = new int[(int)config.FrameLength];
    }

    /// <summary>
    /// Decode one ALAC frame from <paramref name="packet"/> into
    /// interleaved 16-bit PCM in <paramref name="pcmOut"/>.
    /// Returns the number of samples per channel actually decoded.
    /// Throws <see cref="AlacDecodeException"/> on a malformed packet.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> packet, Span<byte> pcmOut)
    {
        var bits = new AlacBitBuffer(packet);
        int numChannels = Config.NumChannels;
        int channelIndex = 0;
        // If END arrives before any audio element, the configured FrameLength is returned with
        // nothing written.
        int outputSamples = (int)Config.FrameLength;

        // cast 'pcmOut' to short outside the loop (we'll write strided inside).
        Span<short> out16 = MemoryMarshal.Cast<byte, short>(pcmOut);

        // The loop stops once every configured channel is filled, even without an END tag. For a
        // stereo config, one CPE ends it and any trailing END stays unread.
        do
        {
            // Keeps the decoder from reading past the packet when no END or final channel element
            // appears.
            if (bits.BitIndex >= bits.BitCount)
                throw new AlacDecodeException("ALAC packet ended without an END element");

            int tag = (int)bits.ReadSmall(3);
            switch (tag)
            {
                case IdSce:
                case IdLfe:
                    // Single-channel element; LFE follows the SCE path.
                    outputSamples = DecodeMono(ref bits, out16, channelIndex, numChannels);
                    channelIndex += 1;
                    break;

                case IdCpe:
                    // A pair needs two free channel slots, so in a mono config any CPE is
                    // rejected.
                    if (channelIndex + 2 > numChannels)
                        throw new AlacDecodeException("ALAC channel pair exceeds configured channel count");
                    outputSamples = DecodeStereoPair(ref bits, out16, channelIndex, numChannels);
                    channelIndex += 2;
                    break;

                case IdDse:
                    SkipDataStreamElement(ref bits);
                    break;

                case IdFil:
                    SkipFillElement(ref bits);
                    break;

                case IdEnd:
                    // After END the reader moves to the next byte boundary before the sample count
                    // is returned.
                    bits.ByteAlign();
                    return outputSamples;

                case IdCce:
                case IdPce:
                default:
                    throw new AlacDecodeException($"unsupported ALAC element {tag}");
            }
        } while (channelIndex < numChannels);

        return outputSamples;
    }

    // ------------------------------------------------------------------
    // per-element decoders
    // ------------------------------------------------------------------

    private int DecodeMono(ref AlacBitBuffer bits, Span<short> out16, int channelIndex, int numChannels)
    {
        bits.ReadSmall(4); // element_instance_tag (AAC convention; meaningless for ALAC)
        // Twelve reserved bits must be zero; a nonzero value marks a malformed packet.
        if (bits.Read(12) != 0) throw new AlacDecodeException("ALAC reserved header bits were not zero");
        // Bit 3 is the partial-frame flag, bits 2-1 give the count of shifted-off bytes, and bit 0
        // is the escape flag. For example, 0b0010 means a full frame, one shifted byte,
        // compressed, so dynBits is 16-8=8.
        uint headerByte = bits.Read(4);

        uint partial = headerByte >> 3;
        uint bytesShifted = (headerByte >> 1) & 0x3u;
        // With 3, 16 - 24 would wrap the unsigned dynBits.
        if (bytesShifted == 3) throw new AlacDecodeException("invalid ALAC shift-off value");
        uint escape = headerByte & 0x1u;
        uint dynBits = Config.BitDepth - bytesShifted * 8;

        int n = (int)Config.FrameLength;
        if (partial != 0)
        {
            // The sample count is read as two 16-bit halves; a value of 2^31 or more turns
            // negative in the int cast and is caught by n < 0.
            n = (int)bits.Read(16) << 16 | (int)bits.Read(16);
            if (n < 0 || n > Config.FrameLength)
                throw new AlacDecodeException("ALAC partial frame length exceeds configured frame length");
        }

        if (escape == 0)
        {
            // Mono reads these two fields only to keep the bit position aligned with the stream.
            bits.Read(8);                                          // mixbits (unused for mono)
            bits.Read(8);                                          // mixres
            // High nibble is the prediction mode and low nibble is the denominator shift; the next
            // byte holds a 3-bit Pb factor and a 5-bit coefficient count.
            uint predParams = bits.Read(8);
            uint modeU = predParams >> 4;
            uint denshiftU = predParams & 0xFu;
            uint predParams2 = bits.Read(8);
            uint pbFactor = predParams2 >> 5;
            int nActive = (int)predParams2 & 0x1F;
            // The short cast reads each 16-bit coefficient as signed two's complement.
            for (int i = 0; i < nActive; i++) _coefsU[i] = (short)bits.Read(16);

            // Skips the shifted-off low bytes, 8 bits per shifted byte per sample. With one byte
            // and n=4096, that is 32768 bits, and those low bits are not recombined into the
            // output.
            if (bytesShifted != 0)
                bits.Advance((int)bytesShifted * 8 * n);

            // Scales Pb by factor/4, so Pb 40 with factor 4 stays 40 and factor 0 gives 0.
            var ag = new AlacAdaptiveGolomb.AgParams();
            AlacAdaptiveGolomb.SetParams(ref ag,
                Config.Mb, (Config.Pb * pbFactor) / 4, Config.Kb,
                (uint)n, (uint)n, Config.MaxRun);

            // Fills _predictor with n dynBits-wide residuals.
            AlacAdaptiveGolomb.DynDecomp(ref ag, ref bits, _predictor, n, (int)dynBits, out _);

            // Mode 0 runs the adaptive predictor once. Any other mode first runs a numactive-31
            // pass, which in UnpcBlock is a wrapped running sum, then runs the adaptive pass on
            // that result.
            if (modeU == 0)
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _mixU.AsSpan(0, n), n,
                                        _coefsU.AsSpan(), nActive, dynBits, denshiftU);
            else
            {
                // First-order pass before the adaptive predictor.
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _predictor.AsSpan(0, n), n, Span<short>.Empty,
                                        31, dynBits, 0);
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _mixU.AsSpan(0, n), n,
                                        _coefsU.AsSpan(), nActive, dynBits, denshiftU);
            }
        }
        else
        {
            // Uncompressed path: dynBits-wide, sign-extend, mask to 32-bit.
            int bitsShift = 32 - (int)dynBits;
            if (dynBits <= 16)
            {
                for (int i = 0; i < n; i++)
                {
                    int val = (int)bits.Read((int)dynBits);
                    // Shifting up and back arithmetically sign-extends the value; with dynBits 8
                    // the shift is 24 and 0xFF becomes -1.
                    val = (val << bitsShift) >> bitsShift;
                    _mixU[i] = val;
                }
            }
            else
            {
                int extra = (int)dynBits - 16;
                for (int i = 0; i < n; i++)
                {
                    int val = (int)bits.Read(16);
                    val = (val << 16) >> bitsShift;
                    _mixU[i] = val | (int)bits.Read(extra);
                }
            }
        }

        // The last write lands at (n-1)*numChannels+channelIndex, so that index must fit.
        RequireOutputCapacity(out16, n, numChannels, channelIndex);
        // Writes every numChannels-th short from this channel's slot, and the short cast keeps the
        // low 16 bits.
        for (int i = 0, o = channelIndex; i < n; i++, o += numChannels)
            out16[o] = (short)_mixU[i];
        return n;
    }

    private int DecodeStereoPair(ref AlacBitBuffer bits, Span<short> out16, int channelIndex, int numChannels)
    {
        bits.ReadSmall(4);  // element_instance_tag
        if (bits.Read(12) != 0) throw new AlacDecodeException("ALAC reserved header bits were not zero");
        uint headerByte = bits.Read(4);

        uint partial = headerByte >> 3;
        uint bytesShifted = (headerByte >> 1) & 0x3u;
        if (bytesShifted == 3) throw new AlacDecodeException("invalid ALAC shift-off value");
        uint escape = headerByte & 0x1u;
        // Channel pairs are one bit wider than mono, 17 for unshifted 16-bit audio, to hold the
        // mixed u/v values.
        uint dynBits = Config.BitDepth - bytesShifted * 8 + 1;

        int n = (int)Config.FrameLength;
        if (partial != 0)
        {
            n = (int)bits.Read(16) << 16 | (int)bits.Read(16);
            if (n < 0 || n > Config.FrameLength)
                throw new AlacDecodeException("ALAC partial frame length exceeds configured frame length");
        }

        // Both stay 0 on the escape path, which makes Unmix16 copy the channels directly.
        int mixbits = 0, mixres = 0;
        if (escape == 0)
        {
            mixbits = (int)bits.Read(8);
            // The sbyte cast makes mixres signed, so 0xFF becomes -1.
            mixres = unchecked((sbyte)bits.Read(8));

            uint predParams = bits.Read(8);
            uint modeU = predParams >> 4;
            uint denshiftU = predParams & 0xFu;
            uint predParams2 = bits.Read(8);
            uint pbFactorU = predParams2 >> 5;
            int nActiveU = (int)predParams2 & 0x1F;
            for (int i = 0; i < nActiveU; i++) _coefsU[i] = (short)bits.Read(16);

            // The second channel's predictor fields follow the first channel's coefficients in the
            // stream.
            uint predParams3 = bits.Read(8);
            uint modeV = predParams3 >> 4;
            uint denshiftV = predParams3 & 0xFu;
            uint predParams4 = bits.Read(8);
            uint pbFactorV = predParams4 >> 5;
            int nActiveV = (int)predParams4 & 0x1F;
            for (int i = 0; i < nActiveV; i++) _coefsV[i] = (short)bits.Read(16);

            // Both channels' shifted bytes are skipped: bytesShifted*8*2*n bits.
            if (bytesShifted != 0)
                bits.Advance((int)bytesShifted * 8 * 2 * n);  // discard surplus LSBs

            var agU = new AlacAdaptiveGolomb.AgParams();
            AlacAdaptiveGolomb.SetParams(ref agU,
                Config.Mb, (Config.Pb * pbFactorU) / 4, Config.Kb,
                (uint)n, (uint)n, Config.MaxRun);
            // The first channel must reach _mixU before the second DynDecomp reuses _predictor;
            // reordering would mix the two channels' residuals.
            AlacAdaptiveGolomb.DynDecomp(ref agU, ref bits, _predictor, n, (int)dynBits, out _);
            if (modeU == 0)
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _mixU.AsSpan(0, n), n,
                                        _coefsU.AsSpan(), nActiveU, dynBits, denshiftU);
            else
            {
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _predictor.AsSpan(0, n), n, Span<short>.Empty,
                                        31, dynBits, 0);
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _mixU.AsSpan(0, n), n,
                                        _coefsU.AsSpan(), nActiveU, dynBits, denshiftU);
            }

            // agU is reset with the second channel's Pb factor, so the adaptive state does not
            // carry over from the first channel.
            AlacAdaptiveGolomb.SetParams(ref agU,
                Config.Mb, (Config.Pb * pbFactorV) / 4, Config.Kb,
                (uint)n, (uint)n, Config.MaxRun);
            AlacAdaptiveGolomb.DynDecomp(ref agU, ref bits, _predictor, n, (int)dynBits, out _);
            if (modeV == 0)
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _mixV.AsSpan(0, n), n,
                                        _coefsV.AsSpan(), nActiveV, dynBits, denshiftV);
            else
            {
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _predictor.AsSpan(0, n), n, Span<short>.Empty,
                                        31, dynBits, 0);
                AlacPredictor.UnpcBlock(_predictor.AsSpan(0, n), _mixV.AsSpan(0, n), n,
                                        _coefsV.AsSpan(), nActiveV, dynBits, denshiftV);
            }
        }
        else
        {
            // Uncompressed escape: interleaved 16-/n-bit chunks per frame.
            dynBits = Config.BitDepth;
            int bitsShift = 32 - (int)dynBits;
            if (dynBits <= 16)
            {
                for (int i = 0; i < n; i++)
                {
                    int val = (int)bits.Read((int)dynBits);
                    val = (val << bitsShift) >> bitsShift;
                    _mixU[i] = val;
                    val = (int)bits.Read((int)dynBits);
                    val = (val << bitsShift) >> bitsShift;
                    _mixV[i] = val;
                }
            }
            else
            {
                int extra = (int)dynBits - 16;
                for (int i = 0; i < n; i++)
                {
                    int val = (int)bits.Read(16);
                    val = (val << 16) >> bitsShift;
                    _mixU[i] = val | (int)bits.Read(extra);

                    val = (int)bits.Read(16);
                    val = (val << 16) >> bitsShift;
                    _mixV[i] = val | (int)bits.Read(extra);
                }
            }
            mixbits = 0;
            mixres = 0;
        }

        // A pair also writes slot channelIndex+1. With n=4096 in stereo that is 4095*2+1+1 = 8192
        // shorts, or 16384 bytes.
        RequireOutputCapacity(out16, n, numChannels, channelIndex + 1);
        // Slicing at channelIndex makes Unmix16's offsets 0 and 1 land on this pair's two
        // channels.
        AlacMatrix.Unmix16(_mixU.AsSpan(0, n), _mixV.AsSpan(0, n),
                           out16.Slice(channelIndex), numChannels, n, mixbits, mixres);
        return n;
    }

    private static void RequireOutputCapacity(Span<short> out16, int numSamples, int numChannels, int lastChannel)
    {
        // An empty frame writes nothing, so even an empty buffer passes.
        if (numSamples == 0)
            return;

        // Long arithmetic keeps the product from overflowing int for large counts.
        long requiredSamples = ((long)(numSamples - 1) * numChannels) + lastChannel + 1;
        if (out16.Length < requiredSamples)
            throw new AlacDecodeException("PCM output buffer is too small for the decoded frame");
    }

    /// <summary>
    /// A data-stream element has a 4-bit tag, an align flag and an 8-bit count; a count of 255 adds
    /// another byte, giving at most 510. An optional byte alignment comes before the payload bytes,
    /// which are skipped.
    /// </summary>
    private static void SkipDataStreamElement(ref AlacBitBuffer bits)
    {
        bits.ReadSmall(4); // tag
        uint alignFlag = bits.ReadOne();
        uint count = bits.ReadSmall(8);
        if (count == 255) count += bits.ReadSmall(8);
        if (alignFlag != 0) bits.ByteAlign();
        bits.Advance((int)count * 8);
    }

    private static void SkipFillElement(ref AlacBitBuffer bits)
    {
        int count = (int)bits.ReadSmall(4);
        // A 4-bit count of 15 escapes to 14 plus the next byte, so a following 10 means 24 bytes
        // are skipped.
        if (count == 15) count += (int)bits.ReadSmall(8) - 1;
        bits.Advance(count * 8);
    }
}
