/*
 * An init-only snapshot of a scheduler's running state, task counts, next run time and executions.
 */
namespace OBMENIA.Core.Abstractions;

public class SchedulerStatus
{
    public bool IsRunning { get; init; }
    public int TotalTasks { get; init; }
    public int EnabledTasks { get; init; }
    public DateTimeOffset? NextRunTime { get; init; }
    public int TotalExecutions { get; init; }
}
