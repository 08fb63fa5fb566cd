/*
 * Maps a 0–1 fader value to linear gain, decibels and display text under a linear or a logarithmic
 * law, and back again. The logarithmic law is linear in decibels: slider s gives -40·(1 - s) dB,
 * so 0.5 gives -20 dB and gain 0.1, and 1 gives 0 dB and gain 1. An unrecognised scale value
 * behaves as linear.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Utils;

/// <summary>
/// Converts between fader positions, linear gain and decibels.
/// </summary>
public static class VolumeHelper
{
    public const float MinDecibels = -40f;

    public static float ToLinear(float uiVolume, VolumeScale scale)
    {
        uiVolume = Math.Clamp(uiVolume, 0f, 1f);
        // Exactly 0 is silence, while the smallest positive slider gives about -40 dB, a gain near
        // 0.01, so the log law drops to zero only at the very bottom.
        if (uiVolume <= 0f)
        {
            return 0f;
        }

        return scale switch
        {
            VolumeScale.Linear => uiVolume,
            VolumeScale.Logarithmic => DecibelsToLinear(SliderToDecibels(uiVolume)),
            _ => uiVolume
        };
    }

    /// <summary>
    /// This is the inverse of ToLinear: under the log law gain 0.1 gives slider 0.5, and gains of
    /// 0.01 or below, including 0 and its -Infinity dB, clamp to slider 0.
    /// </summary>
    public static float FromLinear(float linearVolume, VolumeScale scale)
    {
        linearVolume = Math.Clamp(linearVolume, 0f, 1f);
        return scale switch
        {
            VolumeScale.Linear => linearVolume,
            VolumeScale.Logarithmic => DecibelsToSlider(LinearToDecibels(linearVolume)),
            _ => linearVolume
        };
    }

    public static float ToDecibels(float uiVolume, VolumeScale scale)
    {
        uiVolume = Math.Clamp(uiVolume, 0f, 1f);
        if (uiVolume <= 0f)
        {
            return float.NegativeInfinity;
        }

        return scale switch
        {
            VolumeScale.Linear => LinearToDecibels(uiVolume),
            VolumeScale.Logarithmic => SliderToDecibels(uiVolume),
            _ => LinearToDecibels(uiVolume)
        };
    }

    public static float FromDecibels(float decibels, VolumeScale scale)
    {
        // At or below -100 dB counts as silence on both scales; between -100 and -40 dB the log
        // scale still gives 0 through the clamp, while the linear scale gives a small gain, e.g.
        // -60 dB gives 0.001.
        if (float.IsNegativeInfinity(decibels) || decibels <= -100)
        {
            return 0f;
        }

        return scale switch
        {
            VolumeScale.Linear => Math.Clamp(DecibelsToLinear(decibels), 0f, 1f),
            VolumeScale.Logarithmic => DecibelsToSlider(decibels),
            _ => Math.Clamp(DecibelsToLinear(decibels), 0f, 1f)
        };
    }

    /// <summary>
    /// Slider 0–1 mapped to decibels with the same law as the log fader.
    /// </summary>
    public static float SliderToFaderDecibels(float slider)
    {
        slider = Math.Clamp(slider, 0f, 1f);
        return slider <= 0f ? float.NegativeInfinity : SliderToDecibels(slider);
    }

    public static float FaderDecibelsToSlider(float decibels)
    {
        // The cutoff here is MinDecibels rather than the -100 used by FromDecibels, so -40 dB and
        // below map to 0, and NaN does too.
        if (float.IsNaN(decibels) || float.IsNegativeInfinity(decibels) || decibels <= MinDecibels)
        {
            return 0f;
        }

        return DecibelsToSlider(decibels);
    }

    public static string FormatVolume(float uiVolume, VolumeScale scale)
    {
        uiVolume = Math.Clamp(uiVolume, 0f, 1f);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The log text shows one decimal, e.g. slider 0.75 shows "-10.0 dB", and InvariantCulture
        // keeps a dot as the decimal separator.
        return scale switch
        {
            VolumeScale.Linear => string.Format(inv, "{0:F0}%", uiVolume * 100f),
            VolumeScale.Logarithmic => uiVolume <= 0f ? "-∞ dB" : string.Format(inv, "{0:F1} dB", ToDecibels(uiVolume, scale)),
            _ => string.Format(inv, "{0:F0}%", uiVolume * 100f)
        };
    }

    private static float DecibelsToLinear(float decibels) => MathF.Pow(10f, decibels / 20f);

    private static float LinearToDecibels(float linear) => linear <= 0 ? float.NegativeInfinity : 20f * MathF.Log10(linear);

    /// <summary>
    /// This interpolates linearly from MinDecibels at slider 0 to 0 dB at slider 1.
    /// </summary>
    private static float SliderToDecibels(float slider) => MinDecibels * (1f - slider) + 0f;

    /// <summary>
    /// Inverse of SliderToDecibels, e.g. -10 dB gives 1 - 0.25 = 0.75; values above 0 dB clamp to 1
    /// and values below -40 dB clamp to 0.
    /// </summary>
    private static float DecibelsToSlider(float decibels) => Math.Clamp(1f - decibels / MinDecibels, 0f, 1f);
}
