using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Scheduler engine interface for managing and executing scheduled tasks.
/// </summary>
public interface IScheduler
{
    // Lifecycle
    Task StartAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Stops execution; the tasks stay loaded so GetTasksForSaveAsync can still export them.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    // Task CRUD
    Task<IReadOnlyList<ScheduledTask>> GetAllTasksAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no task has the id.
    /// </summary>
    Task<ScheduledTask?> GetTaskByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the created task as stored.
    /// </summary>
    Task<ScheduledTask> CreateTaskAsync(ScheduledTask task, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves the given task in place of the stored one.
    /// </summary>
    Task UpdateTaskAsync(ScheduledTask task, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletes the task with the given id.
    /// </summary>
    Task DeleteTaskAsync(Guid id, CancellationToken cancellationToken = default);

    // Task Operations
    Task<ScheduledTask> DuplicateTaskAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Enable and disable change only the task's enabled state, so a disabled task keeps its
    /// settings.
    /// </summary>
    Task EnableTaskAsync(Guid id, CancellationToken cancellationToken = default);
    Task DisableTaskAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Manually triggers a task (bypasses conditions and cooldown).
    /// </summary>
    Task TriggerTaskAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads tasks from XML (called on startup).
    /// </summary>
    Task LoadTasksAsync(List<ScheduledTask> tasks, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets tasks for XML export (called on shutdown).
    /// </summary>
    Task<List<ScheduledTask>> GetTasksForSaveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the execution log.
    /// </summary>
    IReadOnlyList<TaskExecutionLog> GetExecutionLog();

    /// <summary>
    /// Gets the current scheduler status.
    /// </summary>
    SchedulerStatus GetStatus();

    /// <summary>
    /// Checks if the scheduler is running.
    /// </summary>
    bool IsRunning { get; }
}
