namespace OBMENIA.Api.Contracts;

/// <summary>
/// Request to update a playlist's name.
/// </summary>
public sealed record UpdatePlaylistRequest
{
    /// <summary>
    /// Playlist name.
    /// </summary>
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// Request to duplicate a playlist with a new name.
/// </summary>
public sealed record DuplicatePlaylistRequest
{
    /// <summary>
    /// Name for the duplicated playlist.
    /// </summary>
    public string? NewName { get; init; }
}

/// <summary>
/// Response containing playlist verification results.
/// </summary>
public sealed record VerifyPlaylistResponse
{
    /// <summary>
    /// Total number of tracks in playlist.
    /// </summary>
    public int TotalTracks { get; init; }

    /// <summary>
    /// Number of valid tracks.
    /// </summary>
    public int ValidTracks { get; init; }

    /// <summary>
    /// Number of invalid/missing tracks.
    /// </summary>
    public int InvalidTracks { get; init; }

    /// <summary>
    /// Details of each track verification.
    /// </summary>
    public VerifyTrackResult[] Tracks { get; init; } = Array.Empty<VerifyTrackResult>();
}

/// <summary>
/// Verification result for a single track.
/// </summary>
public sealed record VerifyTrackResult
{
    /// <summary>
    /// Track identifier.
    /// </summary>
    public Guid TrackId { get; init; }

    /// <summary>
    /// Track file path.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Track title (if available).
    /// </summary>
    public string? Title { get; init; }

    /// <summary>
    /// Whether the file exists and is readable.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Error message if verification failed.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
