/*
 * Holds the application's settings as plain settable properties with defaults, grouped by area:
 * audio engine, workspace, application, network and API, network streams, SoundMachine, AirPlay
 * port pools, text to speech and prayer times. It has no logic of its own, so nothing here checks
 * ranges, units or agreement between fields, and code reading a value must cope with whatever was
 * bound.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Application settings, bound from the "AppSettings" section and user-settings.json; one mutable
/// instance is shared by the whole process.
/// </summary>
public class AppSettings
{
    // Audio engine
    public int SampleRate { get; set; } = 48000;
    /// <summary>
    /// The modes are free strings, not enums, so binding accepts any text; both directions default
    /// to "Shared".
    /// </summary>
    public string WasapiInputMode { get; set; } = "Shared";
    public string WasapiOutputMode { get; set; } = "Shared";
    public int WasapiInputBufferMs { get; set; } = 20;
    public int WasapiOutputBufferMs { get; set; } = 40;
    public bool EnablePerDeviceOutputMode { get; set; }
    public Dictionary<string, string> DeviceOutputModeOverrides { get; set; } = new();
    public List<string> ExcludedOutputDevices { get; set; } = new();
    public string DefaultOutputType { get; set; } = "WASAPI";
    public bool StrictZoneChannels { get; set; }
    public bool AutoRecoverOutputDevices { get; set; } = true;
    public float DefaultCrossfadeDuration { get; set; } = 3.0f;
    public VolumeScale VolumeScale { get; set; } = VolumeScale.Logarithmic;

    // Workspace
    public bool RestoreWorkspaceOnStartup { get; set; } = true;
    public bool SaveWorkspaceOnExit { get; set; } = true;
    public int AutoSaveIntervalMinutes { get; set; } = 5;
    public string? LastUsedDirectory { get; set; }
    public string? LastWorkspacePath { get; set; }

    // Application
    public bool LaunchOnStartup { get; set; }
    public string Language { get; set; } = "en";
    public string LogLevel { get; set; } = "Information";
    public int MaxLogFileSizeMb { get; set; } = 10;
    public bool FirstRunCompleted { get; set; }
    /// <summary>
    /// Nullable so that an unanswered consent (null) stays distinct from an explicit refusal
    /// (false).
    /// </summary>
    public bool? UsageDataConsent { get; set; }

    // Network and API
    public int ApiPort { get; set; } = 5080;
    public int UiPort { get; set; } = 5081;
    public int DiscoveryPort { get; set; } = 5082;
    public bool AuthEnabled { get; set; }
    public bool ExposeToLocalNetwork { get; set; }
    public string? InstanceName { get; set; }
    public string? InstanceId { get; set; }
    public bool ShowStreamUrlToggle { get; set; } = true;
    public bool HideAllStreamUrls { get; set; }
    // Remote endpoints the app reaches on its own; null = the built-in ones.
    public string? InternetProbeTargets { get; set; } // "host:port" list, comma-separated
    public string? UpdateManifestUrl { get; set; }

    // Network streams
    public int NetworkTimeoutMs { get; set; } = 10000;
    public int NetworkBufferMs { get; set; } = 5000;
    public int NetworkPreBufferPercent { get; set; } = 75;
    public int NetworkPlaylistMode { get; set; } = 1;
    public string NetworkUserAgent { get; set; } = "OBMENIA";
    public bool StreamStallSkipEnabled { get; set; } = true;
    public int StreamStallSkipSeconds { get; set; } = 15;
    public int StreamAutoAdvanceTimeoutMs { get; set; } = 5000;
    public int StreamHealthRetryIntervalSeconds { get; set; } = 30;
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<RadioStation> RadioFavorites { get; set; } = new();

    // SoundMachine
    public bool AutoRestartSoundMachinePlayers { get; set; } = true;

    // AirPlay receivers: RTSP and UDP port pools
    public int AirPlayRtspPortStart { get; set; } = 7000;
    /// <summary>
    /// A start and a count describe each pool: by default 16 RTSP ports from 7000 and 48 UDP ports
    /// from 6000, so the two default ranges do not overlap, but nothing here checks that after
    /// either is changed.
    /// </summary>
    public int AirPlayRtspPortCount { get; set; } = 16;
    public int AirPlayUdpPortStart { get; set; } = 6000;
    public int AirPlayUdpPortCount { get; set; } = 48;

    // Text to speech
    public int TtsMaxChars { get; set; } = 2000;

    // Prayer times
    public double? VenueLatitude { get; set; }
    public double? VenueLongitude { get; set; }
    public PrayerCalculationMethod PrayerMethod { get; set; } = PrayerCalculationMethod.MWL;
    public AsrMethod AsrMethod { get; set; } = AsrMethod.Standard;
    public HighLatitudeRule HighLatitudeRule { get; set; } = HighLatitudeRule.AngleBased;
}
