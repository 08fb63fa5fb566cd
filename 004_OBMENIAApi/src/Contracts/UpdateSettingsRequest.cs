/*
 * Carries a settings change as a sealed, immutable record whose properties are all nullable and
 * init-only, so one request can set any subset of fields and leave the rest null. Being a record
 * gives it value equality over all its properties. The using directive supplies the RadioStation
 * type for the favorites array.
 */
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Api.Contracts;

public sealed record UpdateSettingsRequest
{
    public int? SampleRate { get; init; }
    public int? WasapiInputBufferMs { get; init; }
    public string? WasapiInputMode { get; init; }
    public string? WasapiOutputMode { get; init; }
    public int? WasapiOutputBufferMs { get; init; }
    public bool? EnablePerDeviceOutputMode { get; init; }
    /// <summary>
    /// Keys and values are both strings; null leaves the map unset, while an empty dictionary is a
    /// distinct, non-null value.
    /// </summary>
    public Dictionary<string, string>? DeviceOutputModeOverrides { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two requests with equal contents in
    /// different arrays are not equal.
    /// </summary>
    public string[]? ExcludedOutputDevices { get; init; }
    public float? DefaultCrossfadeDuration { get; init; }
    public int? ApiPort { get; init; }
    public int? UiPort { get; init; }
    public bool? RestoreWorkspaceOnStartup { get; init; }
    public int? AutoSaveIntervalMinutes { get; init; }
    public bool? SaveWorkspaceOnExit { get; init; }
    public bool? LaunchOnStartup { get; init; }
    public bool? StrictZoneChannels { get; init; }
    public bool? AutoRecoverOutputDevices { get; init; }
    public bool? AutoRestartSoundMachinePlayers { get; init; }
    public string? Language { get; init; }
    public string? LogLevel { get; init; }
    public int? MaxLogFileSizeMb { get; init; }
    public string? VolumeScale { get; init; }
    public int? NetworkTimeoutMs { get; init; }
    public int? NetworkBufferMs { get; init; }
    public int? NetworkPreBufferPercent { get; init; }
    public int? NetworkPlaylistMode { get; init; }
    public bool? AuthEnabled { get; init; }
    public bool? ExposeToLocalNetwork { get; init; }
    public string? InstanceName { get; init; }
    public bool? ShowStreamUrlToggle { get; init; }
    public bool? HideAllStreamUrls { get; init; }
    public bool? StreamStallSkipEnabled { get; init; }
    public int? StreamStallSkipSeconds { get; init; }
    public int? StreamAutoAdvanceTimeoutMs { get; init; }
    public int? StreamHealthRetryIntervalSeconds { get; init; }
    /// <summary>
    /// Null and an empty array differ: the first omits the field, the second supplies a list with
    /// no stations.
    /// </summary>
    public RadioStation[]? RadioFavorites { get; init; }
    public double? VenueLatitude { get; init; }
    public double? VenueLongitude { get; init; }
    public string? PrayerMethod { get; init; }
    public string? AsrMethod { get; init; }
    public string? HighLatitudeRule { get; init; }
    /// <summary>
    /// This flag is separate from VenueLatitude and VenueLongitude, so a request can set it and the
    /// coordinates independently, in any combination.
    /// </summary>
    public bool? ClearVenueLocation { get; init; }
}
