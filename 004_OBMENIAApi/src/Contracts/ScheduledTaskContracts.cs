/*
 * Immutable data shapes that the API exchanges for scheduled tasks: an update request, a scheduler
 * status summary and one execution-log entry. They hold no logic, so any validation or defaulting
 * happens in the code that reads or fills them.
 */
namespace OBMENIA.Api.Contracts;

public sealed record UpdateScheduledTaskRequest
{
    public string? Name { get; init; }

    public string? Description { get; init; }

    public string? TriggerType { get; init; }

    public string? TriggerConfig { get; init; }

    public string? ActionType { get; init; }

    public string? ActionParameters { get; init; }

    public Guid? TargetId { get; init; }

    public DateTimeOffset? StartTime { get; init; }

    public DateTimeOffset? EndTime { get; init; }

    /// <summary>
    /// Every field in this request is nullable, so a null EndTime cannot be told apart from an
    /// omitted one. This separate flag lets a request ask for the end time to be removed.
    /// </summary>
    public bool? ClearEndTime { get; init; }

    public int? RepeatCount { get; init; }

    public string? TimeZoneId { get; init; }

    public int? WeekdayMask { get; init; }

    public int? IntervalSeconds { get; init; }
}

public sealed record SchedulerStatusResponse
{
    public bool IsRunning { get; init; }

    public int TotalTasks { get; init; }

    public int EnabledTasks { get; init; }

    public DateTimeOffset? NextRunTime { get; init; }

    public int TotalExecutions { get; init; }
}

public sealed record TaskExecutionLogResponse
{
    public Guid Id { get; init; }

    public Guid TaskId { get; init; }

    /// <summary>
    /// These text fields default to empty rather than null when an entry is built without them.
    /// </summary>
    public string TaskName { get; init; } = string.Empty;

    public string ActionType { get; init; } = string.Empty;

    public DateTimeOffset ExecutedAt { get; init; }

    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    public int ExecutionNumber { get; init; }
}
