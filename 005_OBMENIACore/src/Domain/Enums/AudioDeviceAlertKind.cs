namespace OBMENIA.Core.Domain.Enums;

/// <summary>
/// Kinds of audio device events reported to operators; the engine retries Busy and OpenFailed.
/// </summary>
public enum AudioDeviceAlertKind
{
    /// <summary>Device failed to open, or playback on it crashed.</summary>
    Failed,
    /// <summary>Device disconnected (hardware unplugged, driver reset).</summary>
    Disconnected,
    /// <summary>Device reconnected and is healthy again.</summary>
    Reconnected,
    /// <summary>Audio engine requested a full graph reset.</summary>
    ResetRequested,
    /// <summary>Transport sample rate changed and graph rebuild succeeded.</summary>
    SampleRateChanged,
    /// <summary>Device recovery attempt succeeded.</summary>
    Recovered,
    /// <summary>Device recovery attempt failed.</summary>
    RecoveryFailed,
    /// <summary>The device is currently held by another process.</summary>
    Busy,
    /// <summary>An audio transport could not be opened right now; the engine retries.</summary>
    OpenFailed,
}
