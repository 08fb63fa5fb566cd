using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// A short clip played over players or zones, optionally synthesized from text.
/// </summary>
public class Jingle
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public Level Volume { get; set; } = Level.Unity;

    /// <summary>
    /// Gain applied to what plays on the targets while the jingle sounds (0..1).
    /// </summary>
    public float DuckLevel { get; set; } = 0.2f;
    public int FadeDurationMs { get; set; } = 500;
    public JingleTargetType LastTargetType { get; set; }
    public List<Guid> LastTargetIds { get; set; } = new();
    public string? TtsText { get; set; }
    public string? TtsVoiceId { get; set; }
    public string? TtsLanguage { get; set; }
    public string? TtsProvider { get; set; }
    public float TtsRate { get; set; } = 1.0f;
    public string? TtsSynthesisHash { get; set; }
}
