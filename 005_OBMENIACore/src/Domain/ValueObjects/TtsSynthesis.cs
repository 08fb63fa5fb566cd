namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// What to synthesize and where the clip goes.
/// </summary>
public record TtsSynthesisRequest
{
    public string Text { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public string VoiceId { get; init; } = string.Empty;
    public float Rate { get; init; } = 1.0f;
    public string OutputPath { get; init; } = string.Empty;
}

/// <summary>
/// A synthesized clip on disk.
/// </summary>
public class TtsSynthesisResult
{
    public string OutputPath { get; init; } = string.Empty;
    public string Hash { get; init; } = string.Empty;
    public int DurationMs { get; init; }
    public long Bytes { get; init; }
}
