namespace OBMENIA.Api.Contracts;

/// <summary>HTTP request body for creating a player through the running API host.</summary>
public sealed record CreatePlayerRequest
{
    /// <summary>Gets or initializes the display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Gets or initializes the player kind.</summary>
    public string? Type { get; init; }

    /// <summary>Gets or initializes the optional capture endpoint ID.</summary>
    public Guid? InputDeviceId { get; init; }

    /// <summary>Gets or initializes the optional capture channel selector.</summary>
    public int? ChannelIndex { get; init; }

    /// <summary>Gets or initializes whether adjacent mono channels form a stereo input pair.</summary>
    public bool IsStereoInput { get; init; }

    /// <summary>Gets or initializes the exact process image filter.</summary>
    public string? ProcessName { get; init; }

    /// <summary>Gets or initializes whether child/render descendants are included.</summary>
    public bool IncludeProcessTree { get; init; } = true;

    /// <summary>Gets or initializes an optional PID capture hint.</summary>
    public int? ProcessPidHint { get; init; }

    /// <summary>Gets or initializes the AirPlay advertised receiver name.</summary>
    public string? AirPlayName { get; init; }

    /// <summary>Gets or initializes whether AirPlay output follows sender volume.</summary>
    public bool AirPlayFollowSenderVolume { get; init; }

    /// <summary>Gets or initializes the Sound Machine account ID.</summary>
    public Guid? SoundMachineAccountId { get; init; }

    /// <summary>Gets or initializes the optional Sound Machine source kind.</summary>
    public string? SoundMachineSourceKind { get; init; }

    /// <summary>Gets or initializes the optional Sound Machine source identifier.</summary>
    public string? SoundMachineSourceId { get; init; }

    /// <summary>Gets or initializes the optional Sound Machine source name.</summary>
    public string? SoundMachineSourceName { get; init; }

    /// <summary>Gets or initializes the process target (exe name, PID or window title).</summary>
    public string? ProcessTarget { get; init; }

    /// <summary>Gets or initializes whether stream failover is enabled.</summary>
    public bool EnableFailover { get; init; }
}

/// <summary>HTTP request body for renaming a player.</summary>
public sealed record RenamePlayerRequest
{
    /// <summary>Gets or initializes the new display name.</summary>
    public string Name { get; init; } = string.Empty;
}

/// <summary>HTTP request body for setting source volume.</summary>
public sealed record SetVolumeRequest
{
    /// <summary>Gets or initializes linear gain.</summary>
    public double? Volume { get; init; }

    /// <summary>Gets or initializes volume in decibels.</summary>
    public double? VolumeDb { get; init; }
}

/// <summary>HTTP request body for opening media input.</summary>
public sealed record LoadAudioRequest
{
    /// <summary>Gets or initializes a file path or streaming URL.</summary>
    public string PathOrUrl { get; init; } = string.Empty;
}

/// <summary>HTTP request body for routing a player to a zone.</summary>
public sealed record RouteRequest
{
    /// <summary>Gets or initializes the player ID.</summary>
    public Guid PlayerId { get; init; }

    /// <summary>Gets or initializes the zone ID.</summary>
    public Guid ZoneId { get; init; }
}

/// <summary>HTTP request body for adding zones to the current route.</summary>
public sealed record AttachZonesRequest
{
    /// <summary>Gets or initializes the zones to attach.</summary>
    public Guid[] ZoneIds { get; init; } = Array.Empty<Guid>();
}

/// <summary>HTTP request body for removing zones from the current route.</summary>
public sealed record DetachZonesRequest
{
    /// <summary>Gets or initializes the zones to detach.</summary>
    public Guid[] ZoneIds { get; init; } = Array.Empty<Guid>();
}

/// <summary>HTTP request body for setting a player playlist.</summary>
public sealed record SetPlaylistRequest
{
    /// <summary>Gets or initializes the playlist ID.</summary>
    public Guid PlaylistId { get; init; }
}
