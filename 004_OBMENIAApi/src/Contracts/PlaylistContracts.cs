using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Contracts;

public sealed record PlaylistResponse
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    [JsonConverter(typeof(JsonStringEnumConverter<PlaybackMode>))]
    public PlaybackMode Mode { get; init; }
    public int TrackCount { get; init; }
    public TrackResponse[] Tracks { get; init; } = [];
    public int CurrentIndex { get; init; }
    public int[]? ShuffleOrder { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsTransient { get; init; }
    public string? SourcePath { get; init; }
}

public sealed record TrackResponse
{
    public Guid Id { get; init; }
    public string Path { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    /// <summary>Total seconds.</summary>
    public double Duration { get; init; }
    public bool IsStream { get; init; }
}

public sealed record CreatePlaylistRequest
{
    public string Name { get; init; } = string.Empty;
}

public sealed record PromotePlaylistRequest
{
    /// <summary>Null keeps the transient playlist's name.</summary>
    public string? NewName { get; init; }
}

public sealed record ImportPlaylistRequest
{
    public string FilePath { get; init; } = string.Empty;
}

public sealed record ExportPlaylistRequest
{
    public string FilePath { get; init; } = string.Empty;
}

public sealed record AddTracksRequest
{
    public string[]? Paths { get; init; }
}

public sealed record RemoveTracksRequest
{
    public Guid[]? TrackIds { get; init; }
}

/// <summary>The new order as old track indexes; must cover every track.</summary>
public sealed record ReorderPlaylistRequest
{
    public int[]? NewOrder { get; init; }
}

public sealed record SetPlaybackModeRequest
{
    [JsonConverter(typeof(JsonStringEnumConverter<PlaybackMode>))]
    public PlaybackMode Mode { get; init; }
}

public sealed record EnsureEditableResponse
{
    public Guid PlaylistId { get; init; }
}
