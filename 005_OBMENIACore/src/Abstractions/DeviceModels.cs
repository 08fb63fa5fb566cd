using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// An output endpoint present on the system, and whether the engine has it open.
/// </summary>
public class OutputEndpointInfo
{
    public string Name { get; init; } = string.Empty;
    public DeviceType DeviceType { get; init; }
    public bool IsEnabled { get; init; }
}

/// <summary>
/// What a device refresh added and removed.
/// </summary>
public class DeviceRefreshResult
{
    public List<Guid> AddedOutputDeviceIds { get; } = new();
    public List<Guid> RemovedOutputDeviceIds { get; } = new();
    public List<Guid> AddedInputDeviceIds { get; } = new();
    public List<Guid> RemovedInputDeviceIds { get; } = new();
    public List<Guid> RemovedZoneIds { get; } = new();
}
