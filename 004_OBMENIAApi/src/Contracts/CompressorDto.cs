/*
 * Immutable record of compressor settings, compared by value, pairing the numeric parameters with
 * an on/off flag.
 */
namespace OBMENIA.Api.Contracts;

public sealed record CompressorDto
{
    public float Threshold { get; init; }
    public float Ratio { get; init; }
    public float AttackMs { get; init; }
    public float ReleaseMs { get; init; }
    public float MakeupGain { get; init; }
    public bool Enabled { get; init; }
}
