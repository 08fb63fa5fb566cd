/*
 * Records for a device mismatch report: a flag plus lists of missing devices, zones and input
 * devices, each list starting empty so an unset one reads as empty rather than null.
 */
namespace OBMENIA.Api.Contracts;

public sealed record DeviceMismatchResponse
{
    public bool HasMismatch { get; init; }
    public List<MissingDeviceDto> MissingDevices { get; init; } = [];
    public List<MissingZoneDto> MissingZones { get; init; } = [];
    public List<MissingInputDeviceDto> MissingInputDevices { get; init; } = [];
}

public sealed record MissingDeviceDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public List<string> ZoneNames { get; init; } = [];
    /// <summary>
    /// Suggested id and name are both nullable and set independently, so either may be absent.
    /// </summary>
    public Guid? SuggestedDeviceId { get; init; }
    public string? SuggestedDeviceName { get; init; }
}

public sealed record MissingZoneDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Names the zone's device as text rather than by id.
    /// </summary>
    public string DeviceName { get; init; } = string.Empty;
}
