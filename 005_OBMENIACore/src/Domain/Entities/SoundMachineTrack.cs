using System;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// One queue item of a Song.Machine now-playing transition; the playback-time counterpart
/// of Track.
/// </summary>
public sealed record SoundMachineTrack
{
    /// <summary>
    /// How long a track snapshot's playback URL is considered valid after it was fetched.
    /// </summary>
    public static readonly TimeSpan UrlLifetime = TimeSpan.FromHours(23);

    /// <summary>
    /// Stable identity: "track:%guid" / "message:%guid". Change detection compares Key
    /// only, never the volatile fields.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// songId of the Song.Machine queue item.
    /// </summary>
    public required string SongId { get; init; }

    public required string Title { get; init; }

    public string? Artist { get; init; }

    public string? Album { get; init; }

    public double DurationSeconds { get; init; }

    /// <summary>
    /// Signed playback URL; it expires, so never rely on it being valid past a track.
    /// </summary>
    public required string Url { get; init; }

    public string? ArtworkUrl { get; init; }

    /// <summary>
    /// Whether the queue item is a message instead of a track.
    /// </summary>
    public bool IsMessage { get; init; }

    public bool Liked { get; init; }

    public string? MessageType { get; init; }

    /// <summary>
    /// UTC instant the Song.Machine client fetched this queue item.
    /// </summary>
    public DateTimeOffset FetchedAt { get; init; }

    /// <summary>
    /// True once the URL is at least <see cref="UrlLifetime"/> old.
    /// </summary>
    public bool IsStale(DateTimeOffset now)
    {
        // Compares with >=, so a URL exactly 23 hours old already counts as stale; a FetchedAt
        // later than now gives a negative age and is never stale.
        return now - FetchedAt >= UrlLifetime;
    }

    /// <summary>
    /// Uses "Artist - Title" when an artist is set, otherwise just the title; a whitespace-only
    /// artist counts as none.
    /// </summary>
    public string Display =>
        !string.IsNullOrWhiteSpace(Artist) ? Artist + " - " + Title : Title;
}
