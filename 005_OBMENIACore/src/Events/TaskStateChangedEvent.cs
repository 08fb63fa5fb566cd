namespace OBMENIA.Core.Events;

/// <summary>
/// Event raised when a scheduled task state changes.
/// </summary>
public sealed record TaskStateChangedEvent : DomainEvent
{
    public override string EventType => nameof(TaskStateChangedEvent);

    public Guid TaskId { get; init; }

    /// <summary>
    /// ChangeType defaults to an empty string, never null, when the raiser leaves it unset.
    /// </summary>
    public string ChangeType { get; init; } = string.Empty;
}
