using System.Numerics;

namespace OBMENIA.AirPlay.Codec;

/// <summary>
/// ALAC's adaptive Golomb-Rice entropy decoder. Each residual is coded with a Rice parameter
/// taken from a running mean of recent magnitudes; a unary prefix of 9 or more ones escapes to a
/// raw value. When the mean falls low, a run length of zero residuals follows.
/// </summary>
internal static class AlacAdaptiveGolomb
{
    /// <summary>The mean is kept in fixed point with 9 fractional bits.</summary>
    private const int QbShift = 9;
    private const uint Qb = 1u << QbShift;
    private const int MeanMulShift = 2;
    private const int MeanDenShift = QbShift - MeanMulShift - 1;
    private const uint MeanOffset = 1u << (MeanDenShift - 2);
    private const int BitOffset = 24;
    private const int MaxPrefix = 9;
    private const int RunEscapeBits = 16;
    private const uint MeanClamp = 0xFFFF;

    public struct AgParams
    {
        public uint Mb, Mb0, Pb, Kb, Wb, Qb, Fw, Sw, MaxRun;
    }

    /// <param name="mb">Initial mean.</param>
    /// <param name="pb">History multiplier (how fast the mean adapts).</param>
    /// <param name="kb">Largest Rice parameter.</param>
    public static void SetParams(ref AgParams p, uint mb, uint pb, uint kb, uint f, uint s, uint maxrun)
    {
        p.Mb = p.Mb0 = mb;
        p.Pb = pb;
        p.Kb = kb;
        p.Wb = (1u << (int)kb) - 1;
        p.Qb = Qb - pb;
        p.Fw = f;
        p.Sw = s;
        p.MaxRun = maxrun;
    }

    /// <summary>
    /// Decodes <paramref name="n"/> signed residuals into <paramref name="pc"/>; escaped values
    /// are <paramref name="chanBits"/> wide. <paramref name="bitsUsed"/> is the number of bits read.
    /// </summary>
    public static void DynDecomp(ref AgParams p, ref AlacBitBuffer bits, int[] pc, int n, int chanBits, out uint bitsUsed)
    {
        var start = bits.BitIndex;
        var mean = p.Mb0;
        uint zeroMode = 0;
        var c = 0;

        while (c < n)
        {
            var k = Math.Min(FloorLog2((mean >> QbShift) + 3), (int)p.Kb);
            var value = ReadCode(ref bits, (1u << k) - 1, k, chanBits);

            // The lowest bit of the folded value is the sign: 0,1,2,3,4 -> 0,-1,1,-2,2.
            var folded = value + zeroMode;
            pc[c++] = (int)((folded + 1) >> 1) * ((folded & 1) != 0 ? -1 : 1);

            mean = p.Pb * (value + zeroMode) + mean - ((p.Pb * mean) >> QbShift);
            if (value > MeanClamp)
                mean = MeanClamp;

            zeroMode = 0;
            if ((mean << MeanMulShift) < Qb && c < n)
            {
                // A low mean announces a run of zero residuals.
                zeroMode = 1;
                var runK = BitOperations.LeadingZeroCount(mean) - BitOffset + (int)((mean + MeanOffset) >> MeanDenShift);
                var run = ReadCode(ref bits, ((1u << runK) - 1) & p.Wb, runK, RunEscapeBits);
                if (c + run > n)
                    throw new AlacDecodeException("ALAC zero run exceeds the frame");
                Array.Clear(pc, c, (int)run);
                c += (int)run;
                if (run >= 65535)
                    zeroMode = 0;
                mean = 0;
            }
        }

        bitsUsed = (uint)(bits.BitIndex - start);
    }

    /// <summary>
    /// One codeword: a unary prefix q (ones ended by a zero) and a k-bit remainder r, giving
    /// q*m + r - 1 when r &gt; 1, else q*m with only k-1 remainder bits taken. Nine ones escape to
    /// a raw <paramref name="escapeBits"/>-bit value.
    /// </summary>
    private static uint ReadCode(ref AlacBitBuffer bits, uint m, int k, int escapeBits)
    {
        uint prefix = 0;
        while (prefix < MaxPrefix && bits.ReadOne() == 1)
            prefix++;
        if (prefix == MaxPrefix)
            return ReadWide(ref bits, escapeBits);

        var result = prefix * m;
        if (k > 1 && ReadWide(ref bits, k - 1) is var high and not 0)
            result += ((high << 1) | bits.ReadOne()) - 1;
        return result;
    }

    private static uint ReadWide(ref AlacBitBuffer bits, int count) =>
        count <= 16 ? bits.Read(count) : (bits.Read(16) << (count - 16)) | bits.Read(count - 16);

    private static int FloorLog2(uint x) => 31 - BitOperations.LeadingZeroCount(x);
}
