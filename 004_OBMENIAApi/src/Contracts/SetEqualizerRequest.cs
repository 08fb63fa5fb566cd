/*
 * Equalizer request whose Bands default to ten zeroed values and Enabled to true.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetEqualizerRequest
{
    public float[] Bands { get; init; } = new float[10];
    public bool Enabled { get; init; } = true;
}
