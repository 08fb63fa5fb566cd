/*
 * Describes one provider voice with init-only properties; strings default to empty and IsNeural to
 * false, so a voice built without values has blank fields.
 */
namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// A voice a TTS provider offers.
/// </summary>
public class TtsVoice
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public string Gender { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public bool IsNeural { get; init; }
}
