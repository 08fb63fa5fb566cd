/*
 * The request names a source device by string key and a target by Guid. The response lists moved
 * names and skipped zones with reasons.
 */
namespace OBMENIA.Api.Contracts;

public sealed record ReassignDeviceRequest
{
    /// <summary>
    /// Because of required, object initializers must set both properties or compilation fails.
    /// </summary>
    public required string FromDeviceKey { get; init; }
    public required Guid ToDeviceId { get; init; }
}

public sealed class ReassignDeviceResponse
{
    public List<string> Moved { get; init; } = new();
    public List<SkippedZoneDto> Skipped { get; init; } = new();
}

public sealed class SkippedZoneDto
{
    public string Name { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}
