/*
 * Request record with the same six fields as CompressorDto; unset numbers default to zero and
 * Enabled to false.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetCompressorRequest
{
    public float Threshold { get; init; }
    public float Ratio { get; init; }
    public float AttackMs { get; init; }
    public float ReleaseMs { get; init; }
    public float MakeupGain { get; init; }
    public bool Enabled { get; init; }
}
