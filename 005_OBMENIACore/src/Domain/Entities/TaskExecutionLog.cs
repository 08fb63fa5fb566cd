/*
 * Immutable log entry for a single task run; every property is init-only, so an entry is filled
 * once through an object initializer and never changed.
 */
using System;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Log entry for a task execution.
/// </summary>
public class TaskExecutionLog
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    public Guid TaskId { get; init; }
    
    public string TaskName { get; init; } = string.Empty;
    
    /// <summary>
    /// Holds the action as text, not as the ActionType enum that ScheduledTask uses.
    /// </summary>
    public string ActionType { get; init; } = string.Empty;
    
    public DateTimeOffset ExecutedAt { get; init; }
    
    public bool Success { get; init; }
    
    public string? ErrorMessage { get; init; }
    
    public int ExecutionNumber { get; init; }
    
    public TaskExecutionLog()
    {
    }
}
