using System;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Configuration for a scheduled task that triggers an action at a specific time or interval.
/// </summary>
public class ScheduledTask
{
    public Guid Id { get; init; }
    
    /// <summary>
    /// Human-readable name for the task.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Free-text description of the task.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether the task is currently enabled/active.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Type of trigger that starts the task.
    /// </summary>
    public TriggerType TriggerType { get; set; }
    
    /// <summary>
    /// JSON configuration for the trigger (e.g., cron expression for CRON trigger).
    /// </summary>
    public string TriggerConfig { get; set; } = string.Empty;
    
    /// <summary>
    /// Type of action to execute when triggered.
    /// </summary>
    public ActionType ActionType { get; set; }
    
    /// <summary>
    /// JSON parameters for the action.
    /// </summary>
    public string ActionParameters { get; set; } = "{}";
    
    /// <summary>
    /// When the task should start being active.
    /// </summary>
    public DateTimeOffset StartTime { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Timezone identifier for the trigger evaluation (e.g., "Europe/Amsterdam", "UTC").
    /// </summary>
    public string TimeZoneId { get; set; } = "UTC";
    
    /// <summary>
    /// When the task should stop being active (null = indefinite).
    /// </summary>
    public DateTimeOffset? EndTime { get; set; }
    
    /// <summary>
    /// Maximum number of times to execute (null = indefinite).
    /// </summary>
    public int? RepeatCount { get; set; }
    
    /// <summary>
    /// Number of times the task has been executed.
    /// </summary>
    public int ExecutionCount { get; set; }
    
    /// <summary>
    /// GUID of the target entity (Player, Zone, etc.) on which the action should execute (null = not applicable).
    /// </summary>
    public Guid? TargetId { get; set; }

    /// <summary>
    /// Bitmask of weekdays (0=Off, 1=Mo, 2=Tu, 4=We, 8=Th, 16=Fr, 32=Sa, 64=Su). Represented as integer for XML serialization simplicity.
    /// </summary>
    public int WeekdayMask { get; set; }

    /// <summary>
    /// Interval in seconds for Periodic trigger type.
    /// </summary>
    public int IntervalSeconds { get; set; }

    /// <summary>
    /// Next scheduled execution time (UTC). Used by the scheduler to avoid immediate re-trigger.
    /// </summary>
    public DateTimeOffset? NextRunTime { get; set; }

    /// <summary>
    /// Last execution timestamp (UTC).
    /// </summary>
    public DateTimeOffset? LastRunTime { get; set; }

    /// <summary>
    /// Result of the last execution: "Success" or an error message.
    /// </summary>
    public string? LastRunStatus { get; set; }
    
    /// <summary>
    /// A new task gets a fresh id and is enabled by default.
    /// </summary>
    public ScheduledTask()
    {
        Id = Guid.NewGuid();
        IsEnabled = true;
    }
    
    /// <summary>
    /// Chains to the parameterless constructor, so the task also starts enabled, then overwrites
    /// the generated id.
    /// </summary>
    public ScheduledTask(
        Guid id,
        string name,
        TriggerType triggerType,
        ActionType actionType) : this()
    {
        Id = id;
        Name = name;
        TriggerType = triggerType;
        ActionType = actionType;
    }
}
