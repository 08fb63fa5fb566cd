namespace OBMENIA.Api.Endpoints;

public sealed record TtsProviderInfo
{
    public string Name { get; init; } = string.Empty;
    public bool IsAvailable { get; init; }
    /// <summary>"license", "no-key" or a message; null when available.</summary>
    public string? UnavailableReason { get; init; }
}

public sealed record TtsVoiceDto
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public string Gender { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public bool IsNeural { get; init; }
}
