/*
 * Both volume fields are nullable, so a request may send either, both or neither.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetZoneVolumeRequest
{
    public float? Volume { get; init; }
    public double? VolumeDb { get; init; }
}
