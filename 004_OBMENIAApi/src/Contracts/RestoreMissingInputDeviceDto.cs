
/*
 * Same shape as MissingInputDeviceDto, except the name field is DeviceName.
 */
namespace OBMENIA.Api.Contracts;

public sealed record RestoreMissingInputDeviceDto
{
    public string DeviceName { get; init; } = string.Empty;
    public string DeviceType { get; init; } = string.Empty;
    public bool IsLoopback { get; init; }
}
