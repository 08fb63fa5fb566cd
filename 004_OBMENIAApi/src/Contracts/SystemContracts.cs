namespace OBMENIA.Api.Contracts;

public sealed record PrayerTimesResponse
{
    /// <summary>yyyy-MM-dd.</summary>
    public string Date { get; init; } = string.Empty;
    public DateTimeOffset Fajr { get; init; }
    public DateTimeOffset Sunrise { get; init; }
    public DateTimeOffset Dhuhr { get; init; }
    public DateTimeOffset Asr { get; init; }
    public DateTimeOffset Maghrib { get; init; }
    public DateTimeOffset Isha { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public string Method { get; init; } = string.Empty;
    public string AsrMethod { get; init; } = string.Empty;
    public string TimeZoneId { get; init; } = string.Empty;
}

/// <summary>Scheduler PrayerTime trigger: which prayer, and minutes before (negative) or after it.</summary>
public sealed record PrayerTriggerConfig
{
    public string Prayer { get; init; } = string.Empty;
    public int OffsetMinutes { get; init; }
}

public sealed record UpdateCheckResponse
{
    public bool IsUpdateAvailable { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Changelog { get; init; }
    public string? ReleaseDate { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    /// <summary>Round-trip ("o") UTC time of the last check, or null.</summary>
    public string? LastChecked { get; init; }
}

/// <summary>The update server's manifest (update.json).</summary>
public sealed record UpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string? DownloadUrl { get; init; }
    public string? Changelog { get; init; }
    public string? ReleaseDate { get; init; }
}

/// <summary>The discovery document sent by the UDP beacon, mDNS and GET /api/discovery.</summary>
public sealed record DiscoveryInfoResponse
{
    public string InstanceId { get; init; } = string.Empty;
    public string InstanceName { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public int ApiPort { get; init; }
    public bool AuthEnabled { get; init; }
}

public sealed record NetworkInfoResponse
{
    public int ApiPort { get; init; }
    public int UiPort { get; init; }
    public int DiscoveryPort { get; init; }
    public bool AuthEnabled { get; init; }
    public bool ExposeToLocalNetwork { get; init; }
    public string InstanceId { get; init; } = string.Empty;
    public string InstanceName { get; init; } = string.Empty;
    public string[] LanAddresses { get; init; } = [];
    public bool RestartRequired { get; init; }
}
