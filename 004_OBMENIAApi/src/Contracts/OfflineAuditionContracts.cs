/*
 * Groups zones under a device key string, with an optional suggested device id and name. Each zone
 * records a channel index and a stereo flag.
 */
namespace OBMENIA.Api.Contracts;

public sealed class OfflineDeviceGroupDto
{
    /// <summary>
    /// Both suggestion fields are nullable and set independently of DeviceKey.
    /// </summary>
    public Guid? SuggestedDeviceId { get; init; }
    public string? SuggestedDeviceName { get; init; }

    public string DeviceKey { get; init; } = string.Empty;
    public List<OfflineZoneDto> Zones { get; init; } = new();
}

public sealed class OfflineZoneDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int ChannelIndex { get; init; }
    public bool IsStereo { get; init; }
}
