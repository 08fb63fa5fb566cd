namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// A 10-band graphic equalizer: one gain in dB per band of <see cref="BandFrequencies"/>.
/// </summary>
public record EqualizerSettings
{
    public static readonly float[] BandFrequencies = [31f, 62f, 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f, 16000f];
    public static readonly string[] BandLabels = ["31", "62", "125", "250", "500", "1k", "2k", "4k", "8k", "16k"];

    public float[] Bands { get; init; }
    public bool Enabled { get; init; }

    public EqualizerSettings()
    {
        Bands = new float[BandFrequencies.Length];
    }

    public EqualizerSettings(float[] bands)
    {
        Bands = bands;
        Enabled = true;
    }

    public static EqualizerSettings Flat => new();
}
