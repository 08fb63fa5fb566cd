namespace OBMENIA.Core.Domain.Enums;

/// <summary>
/// Kinds of audio device events reported to operators; the engine retries DeviceBusy and DeviceOpenFailed.
/// </summary>
public enum AudioDeviceAlertKind
{
    /// <summary>Device failed to open, or playback on it crashed.</summary>
    DeviceError,
    /// <summary>Device disconnected (hardware unplugged, driver reset).</summary>
    DeviceDisconnected,
    /// <summary>Device reconnected and is healthy again.</summary>
    Reconnected,
    /// <summary>Audio engine requested a full graph reset.</summary>
    ResetRecoveryNeeded,
    /// <summary>Transport sample rate changed and graph rebuild succeeded.</summary>
    DeviceRateChanged,
    /// <summary>Device recovery attempt succeeded.</summary>
    Recovered,
    /// <summary>Device recovery attempt failed.</summary>
    RecoveryFailed,
    /// <summary>The device is currently held by another process.</summary>
    DeviceBusy,
    /// <summary>An audio transport could not be opened right now; the engine retries.</summary>
    DeviceOpenFailed,
    /// <summary>The device is healthy.</summary>
    Ok,
    /// <summary>The system default output changed.</summary>
    DefaultChanged,
    /// <summary>The device was unplugged.</summary>
    Unplugged,
    /// <summary>The device was disabled in the system.</summary>
    Disabled,
    /// <summary>The ASIO driver asked for a reset.</summary>
    AsioReset,
    /// <summary>The ASIO control panel changed the driver's settings.</summary>
    AsioControl,
    /// <summary>Windows lowered other sounds for a communications session.</summary>
    CommunicationsAutoMukat,
    /// <summary>A capture device failed.</summary>
    CaptureDeviceError,
    /// <summary>A capture device works again.</summary>
    CaptureDeviceRecovered,
    /// <summary>A capture device's sample rate changed.</summary>
    CaptureRateChanged,
}
