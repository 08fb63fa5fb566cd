namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Represents information about a process.
/// </summary>
public sealed record ProcessInfo
{
    /// <summary>
    /// ExeName defaults to empty rather than null, so readers never need a null check on it.
    /// </summary>
    public string ExeName { get; init; } = string.Empty;
    public int Pid { get; init; }
    public bool HasAudioSession { get; init; }
    public string? DisplayName { get; init; }
    public string? WindowTitle { get; init; }
}
