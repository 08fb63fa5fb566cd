/*
 * Immutable compressor parameters. The parameterless constructor supplies the defaults, with
 * compression switched off.
 */
namespace OBMENIA.Core.Domain.ValueObjects;

public record CompressorSettings
{
    public float Threshold { get; init; }
    public float Ratio { get; init; }
    public float AttackMs { get; init; }
    public float ReleaseMs { get; init; }
    public float MakeupGain { get; init; }
    public bool Enabled { get; init; }

    public CompressorSettings()
    {
        Threshold = -20.0f;
        Ratio = 4.0f;
        AttackMs = 5.0f;
        ReleaseMs = 50.0f;
        MakeupGain = 0.0f;
        Enabled = false;
    }

    /// <summary>
    /// Builds a new instance on each access, so with-expressions can derive variants from it.
    /// </summary>
    public static CompressorSettings Default => new();
}
