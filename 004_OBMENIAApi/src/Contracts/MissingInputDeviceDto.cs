
/*
 * Input device described by name, type and loopback flag, strings defaulting empty.
 */
namespace OBMENIA.Api.Contracts;

public sealed record MissingInputDeviceDto
{
    public string Name { get; init; } = string.Empty;
    public string DeviceType { get; init; } = string.Empty;
    public bool IsLoopback { get; init; }
}
