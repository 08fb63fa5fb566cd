/*
 * Final reconstruction stages that AlacDecoder calls on caller-owned spans without allocating.
 * AlacPredictor.UnpcBlock turns entropy-decoded residuals into samples and adapts its coefficient
 * span in place. AlacMatrix.Unmix16 then recombines a decorrelated u/v pair into left/right shorts
 * at a caller-given stride.
 */
namespace OBMENIA.AirPlay.Codec;

/// <summary>
/// AirPlay's required ALAC decode subset.
/// </summary>
internal static class AlacMatrix
{
    /// <summary>
    /// Inverse stereo decorrelation, writing interleaved 16-bit output
    /// (port of unmix_stereo.c :: unmix16).
    /// </summary>
    public static void Unmix16(ReadOnlySpan<int> u, ReadOnlySpan<int> v,
                               Span<short> outInterleaved, int stride,
                               int numSamples, int mixbits, int mixres)
    {
        // Left goes to o and right to o+1, and then o steps by stride (2 for a stereo stream).
        int o = 0;
        if (mixres != 0)
        {
            for (int i = 0; i < numSamples; i++)
            {
                // With mixbits 2, mixres 1, u=10 and v=4: (1*4)>>2=1, so left=13 and right=9.
                int left = u[i] + v[i] - ((mixres * v[i]) >> mixbits);
                int right = left - v[i];
                outInterleaved[o] = (short)left;
                outInterleaved[o + 1] = (short)right;
                o += stride;
            }
            return;
        }

        // mixres == 0  =>  left = u, right = v.
        for (int i = 0; i < numSamples; i++)
        {
            outInterleaved[o] = (short)u[i];
            outInterleaved[o + 1] = (short)v[i];
            o += stride;
        }
    }
}

/// <summary>
/// Adaptive predictor (port of predictor.c :: unpc_block).
/// </summary>
internal static class AlacPredictor
{
    /// <summary>
    /// Returns 1, 0 or -1; for 5, (uint)-5&gt;&gt;31 is 1 and 5&gt;&gt;31 is 0, so it yields 1.
    /// </summary>
    private static int SignOfInt(int i) => (int)((uint)-i >> 31) | (i >> 31);

    /// <summary>
    /// Inverse predictor + <c>chanbits</c> sign-wrap (port of predictor.c :: unpc_block).
    /// </summary>
    public static void UnpcBlock(ReadOnlySpan<int> pc1, Span<int> outSpan, int num,
                                 Span<short> coefs, int numactive,
                                 uint chanbits, uint denshift)
    {
        // Shifting left then arithmetically right wraps each result into the signed chanbits
        // range.
        int bitsShift = 32 - (int)chanbits;
        // The rounding half added before the denshift shift; the 0 and 31 paths return before
        // using it.
        int denhalf = 1 << ((int)denshift - 1);

        outSpan[0] = pc1[0];
        // With no coefficients, the residuals are copied unchanged without any wrapping.
        if (numactive == 0)
        {
            if (num > 1)
                pc1.Slice(1, num - 1).CopyTo(outSpan.Slice(1, num - 1));
            return;
        }
        // A count of 31 means a wrapped running sum, so [5,1,-2] becomes [5,6,4].
        if (numactive == 31)
        {
            int tmp1 = outSpan[0];
            for (int i = 1; i < num; i++)
            {
                tmp1 = pc1[i] + tmp1;
                tmp1 = (tmp1 << bitsShift) >> bitsShift;
                outSpan[i] = tmp1;
            }
            return;
        }

        // Warm-up: the first numactive samples after out[0] use first-order sums until a full
        // history window exists.
        for (int i = 1; i <= numactive; i++)
        {
            int val = pc1[i] + outSpan[i - 1];
            outSpan[i] = (val << bitsShift) >> bitsShift;
        }

        int lim = numactive + 1;
        for (int i = lim; i < num; i++)
        {
            int sum1 = 0;
            int ai = i - 1;
            // The oldest sample in the window; predictions work on differences from it.
            int sign = outSpan[i - lim];
            int error;

            for (int k = 0; k < numactive; k++)
                sum1 += coefs[k] * (outSpan[ai - k] - sign);

            error = pc1[i];
            int errorOriginal = error;
            int signError = SignOfInt(error);
            // The prediction is rounded by denhalf before the shift and added back onto the
            // residual and the window base.
            error += sign + ((sum1 + denhalf) >> (int)denshift);
            outSpan[i] = (error << bitsShift) >> bitsShift;

            // Adaptation starts from the newest coefficient, nudging each by the sign of its
            // difference. It stops once the scaled corrections have used up the residual's
            // magnitude; a negative residual mirrors this.
            if (signError > 0)
            {
                for (int k = numactive - 1; k >= 0; k--)
                {
                    int val = sign - outSpan[ai - k];
                    int sgn = SignOfInt(val);
                    coefs[k] -= (short)sgn;
                    errorOriginal -= (numactive - k) * ((sgn * val) >> (int)denshift);
                    if (errorOriginal <= 0) break;
                }
            }
            else if (signError < 0)
            {
                var ci = numactive - 1;
                for (int k = ci; k >= 0; k--)
                {
                    int val = sign - outSpan[ai - ci];
                    int sgn = SignOfInt(val);
                    coefs[k] += (short)sgn;
                    errorOriginal -= (numactive - k) * ((-sgn * val) >> (int)denshift);
                    if (errorOriginal >= 0) break;
                    ci -= 1;
                }
            }
        }
    }
}
