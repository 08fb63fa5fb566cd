namespace OBMENIA.Api.Contracts;

/// <summary>
/// A running process with an active WASAPI audio session. Contains the
/// PID, executable name, whether it's currently rendering audio, and
/// optional display name and window title.
/// </summary>
public sealed record ProcessInfoDto
{
    /// <summary>Executable filename without path (e.g. "firefox", "Spotify").</summary>
    public required string ExeName { get; init; } = string.Empty;

    /// <summary>Windows process ID.</summary>
    public required int Pid { get; init; }

    /// <summary>True if the process has an active render audio session.</summary>
    public required bool HasAudioSession { get; init; }

    /// <summary>
    /// Pretty name from FriendlyName enrichment (e.g. "Firefox", "Spotify").
    /// Null until enrichment has run — never blocks enumeration.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Window title captured at session-creation time. Empty when the
    /// process had no top-level window at the moment the audio session
    /// opened (background audio that later surfaced a window, etc.).
    /// </summary>
    public string? WindowTitle { get; init; }
}
