
/*
 * Names a missing zone with its device and player; all fields default empty.
 */
namespace OBMENIA.Api.Contracts;

public sealed record RestoreMissingZoneDto
{
    public string ZoneName { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string PlayerName { get; init; } = string.Empty;
}
