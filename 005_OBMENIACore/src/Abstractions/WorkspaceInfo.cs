using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Lightweight data transfer object describing the current workspace state.
/// </summary>
public class WorkspaceInfo
{
    /// <summary>
    /// A workspace with no name set reports "Default".
    /// </summary>
    public string Name { get; init; } = "Default";
    public string? FilePath { get; init; }
    public bool IsDirty { get; init; }
    public DateTime LastSaved { get; init; }
    /// <summary>
    /// Defaulted with null! to satisfy nullability, so it stays null unless the creator sets it;
    /// always initialize it.
    /// </summary>
    public WindowState WindowState { get; init; } = null!;
    public string? LayoutState { get; init; }
    /// <summary>
    /// Same as WindowState: null unless the creator sets it.
    /// </summary>
    public UiState UiState { get; init; } = null!;
    public RestoreMismatchInfo? LastRestoreMismatch { get; init; }
}

/// <summary>
/// Describes what devices/zones were missing at the last workspace restore.
/// </summary>
public class RestoreMismatchInfo
{
    /// <summary>
    /// Lists start empty, so an empty mismatch means nothing was missing rather than unknown.
    /// </summary>
    public List<MissingZoneInfo> MissingZones { get; init; } = new();
    public List<MissingInputDeviceInfo> MissingInputDevices { get; init; } = new();
}

public class MissingZoneInfo
{
    public required string ZoneName { get; init; }
    public required string DeviceName { get; init; }
    public required string PlayerName { get; init; }
}

public class MissingInputDeviceInfo
{
    public required string DeviceName { get; init; }
    public required string DeviceType { get; init; }
    public required bool IsLoopback { get; init; }
}

/// <summary>
/// Result of device mismatch check during workspace load.
/// </summary>
public class DeviceMismatchResult
{
    /// <summary>
    /// HasMismatch is set on its own and is not derived from the lists, so whoever builds this must
    /// keep it consistent with them.
    /// </summary>
    public bool HasMismatch { get; init; }
    public List<Device> MissingDevices { get; init; } = new();
    public List<Zone> MissingZones { get; init; } = new();
    public List<InputDevice> MissingInputDevices { get; init; } = new();
}
