
/*
 * Groups missing zones and missing input devices; both lists default to empty.
 */
namespace OBMENIA.Api.Contracts;

public sealed record RestoreMismatchDto
{
    public List<RestoreMissingZoneDto> MissingZones { get; init; } = [];
    public List<RestoreMissingInputDeviceDto> MissingInputDevices { get; init; } = [];
}
