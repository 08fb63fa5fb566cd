/*
 * Holds a read-only snapshot of application settings for the API to return, covering audio device
 * modes, workspace saving, logging, network and stream handling, radio favorites and venue
 * location. Every property is init-only, so values are set once in an object initializer and
 * cannot change afterwards. As a record, two instances with the same values compare equal.
 */
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Api.Contracts;

/// <summary>
/// The record does no validation, so every range and unit is whatever the code building it
/// supplies.
/// </summary>
public sealed record SettingsResponse
{
    public int SampleRate { get; init; }
    public int WasapiInputBufferMs { get; init; }
    public string WasapiInputMode { get; init; } = string.Empty;
    public string WasapiOutputMode { get; init; } = string.Empty;
    public int WasapiOutputBufferMs { get; init; }
    public bool EnablePerDeviceOutputMode { get; init; }
    /// <summary>
    /// Starts as an empty dictionary instead of null, so a response built without overrides still
    /// carries an empty map.
    /// </summary>
    public Dictionary<string, string> DeviceOutputModeOverrides { get; init; } = new();
    public string[] ExcludedOutputDevices { get; init; } = [];
    public float DefaultCrossfadeDuration { get; init; }
    public int ApiPort { get; init; }
    public int UiPort { get; init; }
    public bool RestoreWorkspaceOnStartup { get; init; }
    public int AutoSaveIntervalMinutes { get; init; }
    public bool SaveWorkspaceOnExit { get; init; }
    public bool LaunchOnStartup { get; init; }
    public bool StrictZoneChannels { get; init; }
    public bool AutoRecoverOutputDevices { get; init; }
    public bool AutoRestartSoundMachinePlayers { get; init; }
    public string Language { get; init; } = string.Empty;
    public string LogLevel { get; init; } = string.Empty;
    public int MaxLogFileSizeMb { get; init; }
    public string VolumeScale { get; init; } = string.Empty;
    public int NetworkTimeoutMs { get; init; }
    public int NetworkBufferMs { get; init; }
    public int NetworkPreBufferPercent { get; init; }
    public int NetworkPlaylistMode { get; init; }
    public bool AuthEnabled { get; init; }
    public bool ExposeToLocalNetwork { get; init; }
    public string InstanceName { get; init; } = string.Empty;
    public string InstanceId { get; init; } = string.Empty;
    public bool ShowStreamUrlToggle { get; init; }
    public bool HideAllStreamUrls { get; init; }
    public bool StreamStallSkipEnabled { get; init; }
    public int StreamStallSkipSeconds { get; init; }
    public int StreamAutoAdvanceTimeoutMs { get; init; }
    public int StreamHealthRetryIntervalSeconds { get; init; }
    /// <summary>
    /// Defaults to an empty array and holds the core domain RadioStation entity itself.
    /// </summary>
    public RadioStation[] RadioFavorites { get; init; } = [];
    /// <summary>
    /// Unlike the other numbers this is nullable, so an unset venue location stays null instead of
    /// reading as zero.
    /// </summary>
    public double? VenueLatitude { get; init; }
    public double? VenueLongitude { get; init; }
    public string PrayerMethod { get; init; } = string.Empty;
    public string AsrMethod { get; init; } = string.Empty;
    public string HighLatitudeRule { get; init; } = string.Empty;
}
