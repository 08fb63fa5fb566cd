namespace OBMENIA.Api.Contracts;

using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Enums;

/// <summary>Switches the player's playback mode.</summary>
public sealed record SetPlayerModeRequest
{
    /// <summary>Playback mode to apply.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<PlaybackMode>))]
    public required PlaybackMode Mode { get; init; }
}

/// <summary>Mode-change envelope.</summary>
public sealed record SetPlayerModeResponse
{
    /// <summary>Owning playlist ID.</summary>
    public required Guid PlaylistId { get; init; }

    /// <summary>Effective playback mode.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<PlaybackMode>))]
    public required PlaybackMode Mode { get; init; }
}

/// <summary>Toggles stream-URL masking.</summary>
public sealed record SetStreamUrlHiddenRequest
{
    /// <summary>True when URLs should be masked.</summary>
    public required bool IsStreamUrlHidden { get; init; }
}

/// <summary>Toggles player-level stream failover.</summary>
public sealed record SetFailoverRequest
{
    /// <summary>True when failover advancement should be allowed.</summary>
    public required bool IsFailoverEnabled { get; init; }
}

/// <summary>Bulk update of ducking-related playlist settings.</summary>
public sealed record SetDuckingRequest
{
    /// <summary>True when ducking should be applied to other playlists while this one plays.</summary>
    public required bool AutoDuckOthers { get; init; }

    /// <summary>Optional ducking level override; <c>null</c> keeps existing setting.</summary>
    public float? DuckLevel { get; init; }

    /// <summary>Optional ducking fade duration override in ms; <c>null</c> keeps existing setting.</summary>
    public int? DuckFadeMs { get; init; }
}
