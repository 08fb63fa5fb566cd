/*
 * Three request bodies, each carrying a single AirPlay setting; the name and password may be null.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetAirPlayNameRequest
{
    public string? AirPlayName { get; init; }
}

public sealed record SetAirPlayFollowSenderVolumeRequest
{
    public bool AirPlayFollowSenderVolume { get; init; }
}

public sealed record SetAirPlayPasswordRequest
{
    public string? AirPlayPassword { get; init; }
}
