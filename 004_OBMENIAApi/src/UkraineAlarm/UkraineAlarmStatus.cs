using System;

namespace OBMENIA.Api.UkraineAlarm;

/// <summary>
/// Snapshot of the alert polling state: when the last poll ran, when the next
/// retry is due, how many regions are currently under alert, and an optional message.
/// </summary>
public sealed record UkraineAlarmStatus(
    UkraineAlarmState State,
    DateTimeOffset? LastPollAt,
    DateTimeOffset? RetryAt,
    int ActiveRegions,
    string? Message)
{
    /// <summary>
    /// The state before any poll or key: no timestamps, zero active regions, no message.
    /// </summary>
    public static UkraineAlarmStatus Initial { get; } =
        new(UkraineAlarmState.NotConfigured, null, null, 0, null);
}
