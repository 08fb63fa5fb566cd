/*
 * Reports one scheduled task run as an immutable domain event: whether it succeeded, any error,
 * when it ran and its next run time.
 */
namespace OBMENIA.Core.Events;

/// <summary>
/// Event raised when a scheduled task is executed.
/// </summary>
public sealed record TaskExecutedEvent : DomainEvent
{
    public override string EventType => nameof(TaskExecutedEvent);

    public Guid TaskId { get; init; }

    /// <summary>
    /// Defaults to empty rather than null when not set.
    /// </summary>
    public string TaskName { get; init; } = string.Empty;

    public string ActionType { get; init; } = string.Empty;

    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTimeOffset ExecutedAt { get; init; }

    public DateTimeOffset? NextRunTime { get; init; }

    public int ExecutionCount { get; init; }
}
