using System;
using System.Collections.Generic;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Tracks are kept in insertion order; shuffle only changes the order they are read through
/// ShuffleOrder.
/// </summary>
public class Playlist
{
    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public List<Track> Tracks { get; init; } = new();
    /// <summary>
    /// -1 means no current track; GetCurrentTrack returns null for it.
    /// </summary>
    public int CurrentIndex { get; set; } = -1;
    public PlaybackMode Mode { get; set; }
    /// <summary>
    /// In shuffle mode each entry maps a play position to an index in Tracks, e.g. [2,0,1] makes
    /// position 0 play Tracks[2].
    /// </summary>
    public List<int>? ShuffleOrder { get; set; }
    public string? SourcePath { get; set; }

    /// <summary>
    /// Whether this playlist should appear in favorites filters.
    /// </summary>
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Whether this playlist is transient (auto backup or synthetic playlist, neither exported).
    /// </summary>
    public bool IsTransient { get; set; }

    /// <summary>
    /// For transient playlists (e.g. failover backups), the Id of player that owns this playlist.
    /// </summary>
    public Guid? OwnerPlayerId { get; set; }

    public Playlist()
    {
        Id = Guid.NewGuid();
        Mode = PlaybackMode.Sequential;
    }

    public Playlist(Guid id, string name) : this()
    {
        Id = id;
        Name = name;
    }

    /// <summary>
    /// Returns null whenever CurrentIndex is outside Tracks, including on an empty playlist.
    /// </summary>
    public Track? GetCurrentTrack()
    {
        // The bounds check is made against Tracks.Count, not ShuffleOrder, so ShuffleOrder must be
        // at least as long as Tracks and hold only valid indices.
        if (CurrentIndex < 0 || CurrentIndex >= Tracks.Count)
            return null;

        // Without a ShuffleOrder a shuffle playlist falls back to plain sequential order.
        if (Mode == PlaybackMode.Shuffle && ShuffleOrder != null)
            return Tracks[ShuffleOrder[CurrentIndex]];

        return Tracks[CurrentIndex];
    }
}
