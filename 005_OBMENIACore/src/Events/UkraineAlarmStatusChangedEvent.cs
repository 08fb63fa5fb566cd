namespace OBMENIA.Core.Events;

/// <summary>
/// Event raised when the Ukraine Alarm provider status changes.
/// </summary>
public sealed record UkraineAlarmStatusChangedEvent : DomainEvent
{
    public override string EventType => nameof(UkraineAlarmStatusChangedEvent);

    /// <summary>
    /// State is a plain string that defaults to "NotConfigured" when the raiser does not set it.
    /// </summary>
    public string State { get; init; } = "NotConfigured";

    public DateTimeOffset? LastPollAt { get; init; }

    /// <summary>
    /// RetryAt is nullable and may be absent when no retry is pending.
    /// </summary>
    public DateTimeOffset? RetryAt { get; init; }

    public int ActiveRegions { get; init; }

    public string? Message { get; init; }
}
