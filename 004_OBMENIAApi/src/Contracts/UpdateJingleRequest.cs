/*
 * Immutable record for changing a jingle. Every property is nullable with no default, so any field
 * a client omits binds to null. Clients can therefore send only the fields they want to change.
 */
using System.ComponentModel.DataAnnotations;

namespace OBMENIA.Api.Contracts;

/// <summary>Request for updating a jingle.</summary>
public sealed record UpdateJingleRequest
{
    public string? Name { get; init; }
    public double? Volume { get; init; }
    public float? DuckLevel { get; init; }
    public float? FadeDurationMs { get; init; }
    public string? TargetType { get; init; }
    /// <summary>
    /// Nullable here, unlike PlayJingleRequest, whose target ids default to an empty array.
    /// </summary>
    public Guid[]? TargetIds { get; init; }
    /// <summary>
    /// Text-to-speech settings, each independently optional like the rest.
    /// </summary>
    public string? TtsText { get; init; }
    public string? TtsVoiceId { get; init; }
    public string? TtsLanguage { get; init; }
    public string? TtsProvider { get; init; }
    public float? TtsRate { get; init; }
    public string? TtsPreviewHash { get; init; }
}
