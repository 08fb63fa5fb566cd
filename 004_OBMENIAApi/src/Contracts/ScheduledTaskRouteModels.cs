/*
 * Defines the data shapes for scheduled tasks: the response record carries a task's stored
 * settings and run history, while the create request carries client-supplied settings, most of
 * them optional.
 */
using System.ComponentModel.DataAnnotations;

namespace OBMENIA.Api.Contracts;

public sealed record ScheduledTaskResponse
{
    public required Guid Id { get; init; }
    public required string Name { get; init; } = string.Empty;
    public string? Description { get; init; } = string.Empty;
    public required bool IsEnabled { get; init; }
    public string? TriggerType { get; init; } = string.Empty;
    public string? TriggerConfig { get; init; } = string.Empty;
    public string? ActionType { get; init; } = string.Empty;
    public string? ActionParameters { get; init; } = "{}";
    public required Guid? TargetId { get; init; }
    public required DateTimeOffset StartTime { get; init; }
    public required DateTimeOffset? EndTime { get; init; }
    public required int? RepeatCount { get; init; }
    public required int ExecutionCount { get; init; }
    public string TimeZoneId { get; init; } = "UTC";
    public required int WeekdayMask { get; init; }
    public required int IntervalSeconds { get; init; }
    public required DateTimeOffset? NextRunTime { get; init; }
    public required DateTimeOffset? LastRunTime { get; init; }
    public string? LastRunStatus { get; init; }
}

public sealed record CreateScheduledTaskRequest
{
    /// <summary>
    /// By default, DataAnnotations validation of [Required] rejects null, empty and whitespace-only
    /// strings, so a client that omits Name, TriggerType or ActionType fails validation despite the
    /// empty-string defaults.
    /// </summary>
    [Required]
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; }

    [Required]
    public string TriggerType { get; init; } = string.Empty;

    public string TriggerConfig { get; init; }

    [Required]
    public string ActionType { get; init; } = string.Empty;

    public string ActionParameters { get; init; }

    public Guid? TargetId { get; init; }

    /// <summary>
    /// Nullable value types let an omitted setting arrive as null, distinct from a supplied zero or
    /// default time.
    /// </summary>
    public DateTimeOffset? StartTime { get; init; }

    public DateTimeOffset? EndTime { get; init; }

    public int? RepeatCount { get; init; }

    public string TimeZoneId { get; init; }

    public int? WeekdayMask { get; init; }

    public int? IntervalSeconds { get; init; }
}
