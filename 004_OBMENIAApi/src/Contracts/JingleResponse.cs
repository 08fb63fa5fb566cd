namespace OBMENIA.Api.Contracts;

/// <summary>
///     Response model containing jingle information for the API.
/// </summary>
public sealed record JingleResponse
{
    /// <summary>
    ///     Gets or sets the unique identifier for the jingle.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    ///     Gets or sets the name of the jingle.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    ///     Gets or sets the file path to the jingle audio file.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    ///     Gets or sets the playback volume level.
    /// </summary>
    public double Volume { get; init; }

    /// <summary>
    ///     Gets or sets the duck level.
    /// </summary>
    public float DuckLevel { get; init; }

    /// <summary>
    ///     Gets or sets the fade duration in milliseconds.
    /// </summary>
    public float FadeDurationMs { get; init; }

    /// <summary>
    ///     Gets or sets the last used target type for the jingle.
    /// </summary>
    public string LastTargetType { get; init; } = "Players";

    /// <summary>
    ///     Gets or sets the last used target IDs for the jingle.
    /// </summary>
    public Guid[] LastTargetIds { get; init; } = [];

    /// <summary>
    ///     Gets or sets a value indicating whether this jingle is stored as TTS.
    /// </summary>
    public bool IsTts { get; init; }

    /// <summary>
    ///     Gets or sets the generated TTS text for this jingle.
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
}
