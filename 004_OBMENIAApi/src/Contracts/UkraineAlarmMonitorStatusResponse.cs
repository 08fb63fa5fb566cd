namespace OBMENIA.Api.Contracts;

/// <summary>
/// Current Ukraine Alarm live monitor snapshot.
/// </summary>
public sealed record UkraineAlarmMonitorStatusResponse
{
    /// <summary>
    /// Defaults to "NotConfigured", so a response built without setting State reports an
    /// unconfigured monitor.
    /// </summary>
    public string State { get; init; } = "NotConfigured";

    public DateTimeOffset? LastPollAt { get; init; }

    public DateTimeOffset? RetryAt { get; init; }

    public int ActiveRegions { get; init; }

    /// <summary>
    /// No initializer, so Message is null unless the creator sets it.
    /// </summary>
    public string Message { get; init; }
}
