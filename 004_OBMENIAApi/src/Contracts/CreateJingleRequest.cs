using System.ComponentModel.DataAnnotations;

namespace OBMENIA.Api.Contracts;

/// <summary>
///     Request model for creating a new jingle via the API.
/// </summary>
public sealed record CreateJingleRequest
{
    /// <summary>
    ///     Gets or sets the name of the jingle.
    /// </summary>
    [Required(ErrorMessage = "Name is required.")]
    [StringLength(100, MinimumLength = 1, ErrorMessage = "Name must be between 1 and 100 characters.")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    ///     Gets or sets the file path to the jingle local audio file.
    /// </summary>
    [Required(ErrorMessage = "FilePath is required.")]
    [StringLength(4096, MinimumLength = 1, ErrorMessage = "FilePath must be between 1 and 4096 characters.")]
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    ///     Gets or sets the TTS text that was used to create this jingle.
    /// </summary>
    public string? TtsText { get; init; }

    /// <summary>
    ///     Gets or sets the voice ID used to synthesize this jingle.
    /// </summary>
    public string? TtsVoiceId { get; init; }

    /// <summary>
    ///     Gets or sets the language used to synthesize this jingle.
    /// </summary>
    public string? TtsLanguage { get; init; }

    /// <summary>
    ///     Gets or sets the provider used to synthesize this jingle.
    /// </summary>
    public string? TtsProvider { get; init; }

    /// <summary>
    ///     Gets or sets the speech rate used to synthesize this jingle.
    /// </summary>
    public float? TtsRate { get; init; }

    /// <summary>
    ///     Gets or sets the stable preview-to-create hash for the current TTS settings.
    /// </summary>
    public string? TtsPreviewHash { get; init; }
}
