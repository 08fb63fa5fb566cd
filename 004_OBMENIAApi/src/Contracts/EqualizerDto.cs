
/*
 * Equalizer settings record; defaults to ten zero bands, enabled.
 */
namespace OBMENIA.Api.Contracts;

public sealed record EqualizerDto
{
    public float[] Bands { get; init; } = new float[10];
    public bool Enabled { get; init; } = true;
}
