/*
 * Runs timed automation tasks in-process. A hosted background loop sleeps until the earliest
 * enabled task's NextRunTime, runs every task due at that moment, and recomputes each one's next
 * time. Tasks live in a concurrent dictionary keyed by Id. The CRUD, enable/disable, load and
 * trigger methods change it, publish a TaskStateChangedEvent and cancel a linked token source so
 * the sleeping loop wakes and looks again. CalculateNextRunTime turns each trigger type into a UTC
 * instant or null, and DispatchActionAsync sends each run to a player, zone, jingle, routing,
 * workspace or task-toggling handler. Each run is kept in a bounded in-memory log and announced
 * with a TaskExecutedEvent.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Cronos;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Serialization;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Services;

/// <summary>
/// The hosted loop and the public IScheduler methods share _tasks and _rescheduleSignal, and both
/// change ScheduledTask objects in place.
/// </summary>
public sealed class SchedulerService : BackgroundService, IScheduler
{
    private readonly IPlayerManager _playerManager;
    private readonly IZoneManager _zoneManager;
    private readonly IJingleManager _jingleManager;
    private readonly IMatrixRouter _matrixRouter;
    private readonly IWorkspaceManager _workspaceManager;
    private readonly IEventPublisher _eventPublisher;
    private readonly AppSettings _appSettings;
    private readonly IPrayerTimeCalculator _prayerCalculator;
    private readonly ILogger<SchedulerService> _logger;

    /// <summary>
    /// Holds every task by Id, enabled or not; the loop only looks at entries with IsEnabled set
    /// and a NextRunTime.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ScheduledTask> _tasks = new();
    /// <summary>
    /// Oldest run at the head, newest at the tail; trimmed to MaxLogEntries after each enqueue.
    /// </summary>
    private readonly ConcurrentQueue<TaskExecutionLog> _executionLog = new();
    private readonly Lock _scheduleLock = new();
    private const int MaxLogEntries = 1000;

    /// <summary>
    /// Linked to the stopping token, so cancelling it wakes the loop's Task.Delay without stopping
    /// the service; ResetRescheduleSignal replaces it after each use. It stays null until
    /// ExecuteAsync starts, so SignalReschedule does nothing before then.
    /// </summary>
    private CancellationTokenSource? _rescheduleSignal;
    /// <summary>
    /// Changed only through Interlocked.Increment, and counts manual triggers as well as scheduled
    /// runs.
    /// </summary>
    private int _totalExecutions;

    public SchedulerService(
        IPlayerManager playerManager,
        IZoneManager zoneManager,
        IJingleManager jingleManager,
        IMatrixRouter matrixRouter,
        IWorkspaceManager workspaceManager,
        IEventPublisher eventPublisher,
        AppSettings appSettings,
        IPrayerTimeCalculator prayerTimeCalculator,
        ILogger<SchedulerService> logger)
    {
        _playerManager = playerManager;
        _zoneManager = zoneManager;
        _jingleManager = jingleManager;
        _matrixRouter = matrixRouter;
        _workspaceManager = workspaceManager;
        _eventPublisher = eventPublisher;
        _appSettings = appSettings;
        _prayerCalculator = prayerTimeCalculator;
        _logger = logger;
    }

    /// <summary>
    /// Set true when ExecuteAsync begins and false once its loop exits; GetStatus reports it.
    /// </summary>
    public bool IsRunning { get; private set; }

    #region IHostedService (BackgroundService)

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[Scheduler] Service started");
        IsRunning = true;
        // Created here rather than in the constructor so it links to the host's stopping token;
        // the catch filters below tell a reschedule signal from shutdown by checking stoppingToken
        // itself.
        _rescheduleSignal = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Looked up again on every pass, so changes made through the public methods are seen
            // as soon as the loop wakes.
            var nextTask = GetNextDueTask();

            if (nextTask == null)
            {
                // No tasks scheduled - wait until signaled or stopped
                try
                {
                    // Waits until a task is added, enabled or loaded. If SignalReschedule already
                    // cancelled the source while the loop was busy, this throws at once, so a
                    // signal given between waits is not lost.
                    await Task.Delay(Timeout.Infinite, _rescheduleSignal!.Token);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Reschedule signal — reset the linked CTS and re-evaluate
                    ResetRescheduleSignal(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Service stopping
                    break;
                }
            }
            else
            {
                // Example: NextRunTime 12:00:30 with now 12:00:00 gives a 30-second wait; a time
                // already past gives a negative span, the wait is skipped and due tasks run at
                // once.
                var delay = nextTask.NextRunTime!.Value - DateTimeOffset.UtcNow;
                if (delay > TimeSpan.Zero)
                {
                    try
                    {
                        await Task.Delay(delay, _rescheduleSignal!.Token);
                    }
                    catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                    {
                        // Reschedule signal — re-evaluate
                        ResetRescheduleSignal(stoppingToken);
                        // Nothing runs after a signal: the task set may have changed, so the loop
                        // first picks the new earliest task.
                        continue;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }

                // Execute all due tasks
                await ExecuteDueTasksAsync(stoppingToken);
            }
        }

        IsRunning = false;
        _logger.LogInformation("[Scheduler] Service stopped");
    }

    /// <summary>
    /// Forward to BackgroundService.StartAsync and StopAsync, with a default token so callers may
    /// leave it out.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
        => base.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default)
        => base.StopAsync(cancellationToken);

    #endregion

    #region CRUD

    /// <summary>
    /// Returns a sorted snapshot list, but the ScheduledTask objects in it are the live instances
    /// the loop changes.
    /// </summary>
    public Task<IReadOnlyList<ScheduledTask>> GetAllTasksAsync(CancellationToken cancellationToken = default)
    {
        var list = _tasks.Values.OrderBy(t => t.Name).ToList();
        return Task.FromResult<IReadOnlyList<ScheduledTask>>(list);
    }

    /// <summary>
    /// Yields null for an unknown Id; otherwise the live instance.
    /// </summary>
    public Task<ScheduledTask?> GetTaskByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        _tasks.TryGetValue(id, out var task);
        return Task.FromResult(task);
    }

    /// <summary>
    /// Adds or replaces the entry under task.Id; an existing Id is overwritten, not rejected. Only
    /// enabled tasks get a NextRunTime here. A disabled task keeps whatever NextRunTime it came
    /// with, and the loop ignores it because it filters on IsEnabled.
    /// </summary>
    public async Task<ScheduledTask> CreateTaskAsync(ScheduledTask task, CancellationToken cancellationToken = default)
    {
        // Calculate initial nextRunTime for enabled tasks
        if (task.IsEnabled)
        {
            task.NextRunTime = CalculateNextRunTime(task);
        }

        _tasks[task.Id] = task;
        _logger.LogInformation("[Scheduler] Task created: {Name} ({Id}), NextRun: {NextRun}",
            task.Name, task.Id, task.NextRunTime);

        await _eventPublisher.PublishAsync(new TaskStateChangedEvent
        {
            TaskId = task.Id,
            ChangeType = "Created"
        }, cancellationToken);

        // Wakes the loop after publishing, so a task due sooner than the current wait still runs
        // on time.
        SignalReschedule();
        return task;
    }

    /// <summary>
    /// Swaps in the object passed, so callers must send the whole task; an unknown Id throws
    /// InvalidOperationException.
    /// </summary>
    public async Task UpdateTaskAsync(ScheduledTask task, CancellationToken cancellationToken = default)
    {
        if (!_tasks.ContainsKey(task.Id))
            throw new InvalidOperationException($"Task {task.Id} not found");

        // Reset one-time schedules when start date is rescheduled into the future
        if (task.TriggerType == TriggerType.Once && task.StartTime > DateTimeOffset.UtcNow)
        {
            // Clears run history for a one-time task moved into the future. ExecutionCount matters
            // because CalculateNextRunTime returns null once it reaches RepeatCount. Example:
            // RepeatCount 1 with ExecutionCount 1 would otherwise leave the moved task with no
            // next run.
            task.ExecutionCount = 0;
            task.LastRunTime = null;
            task.LastRunStatus = null;
        }

        // Recalculate nextRunTime
        if (task.IsEnabled)
        {
            // A disabled task is stored without recalculation.
            task.NextRunTime = CalculateNextRunTime(task);
        }

        _tasks[task.Id] = task;
        _logger.LogInformation("[Scheduler] Task updated: {Name} ({Id}), NextRun: {NextRun}",
            task.Name, task.Id, task.NextRunTime);

        await _eventPublisher.PublishAsync(new TaskStateChangedEvent
        {
            TaskId = task.Id,
            ChangeType = "Updated"
        }, cancellationToken);

        SignalReschedule();
    }

    /// <summary>
    /// An unknown Id is ignored: no event and no signal.
    /// </summary>
    public async Task DeleteTaskAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (_tasks.TryRemove(id, out var task))
        {
            _logger.LogInformation("[Scheduler] Task deleted: {Name} ({Id})", task.Name, id);

            await _eventPublisher.PublishAsync(new TaskStateChangedEvent
            {
                TaskId = id,
                ChangeType = "Deleted"
            }, cancellationToken);

            SignalReschedule();
        }
    }

    /// <summary>
    /// Yields null for an unknown source Id. The copy starts disabled, so CreateTaskAsync computes
    /// no NextRunTime for it, and ExecutionCount, LastRunTime and LastRunStatus are not copied.
    /// </summary>
    public async Task<ScheduledTask?> DuplicateTaskAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!_tasks.TryGetValue(id, out var original))
            return null;

        // An original with a null or empty name gives a copy named just "(copy)".
        var duplicate = new ScheduledTask
        {
            Name = string.IsNullOrEmpty(original.Name) ? "(copy)" : $"{original.Name} (copy)",
            Description = original.Description,
            IsEnabled = false,
            TriggerType = original.TriggerType,
            TriggerConfig = original.TriggerConfig,
            ActionType = original.ActionType,
            ActionParameters = original.ActionParameters,
            TargetId = original.TargetId,
            StartTime = original.StartTime,
            EndTime = original.EndTime,
            RepeatCount = original.RepeatCount,
            TimeZoneId = original.TimeZoneId,
            WeekdayMask = original.WeekdayMask,
            IntervalSeconds = original.IntervalSeconds
        };

        var created = await CreateTaskAsync(duplicate, cancellationToken);
        return created;
    }

    /// <summary>
    /// Computes from the current time, so a task that was off for a while resumes at its next
    /// future occurrence without catching up missed ones. If that yields null (a passed Once start,
    /// an exhausted RepeatCount), the task stays enabled, but the loop never picks it. EnableTask
    /// and InvertTask actions also reach this method.
    /// </summary>
    public async Task EnableTaskAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (_tasks.TryGetValue(id, out var task))
        {
            task.IsEnabled = true;
            task.NextRunTime = CalculateNextRunTime(task);
            _logger.LogInformation("[Scheduler] Task enabled: {Name} ({Id}), NextRun: {NextRun}",
                task.Name, id, task.NextRunTime);

            await _eventPublisher.PublishAsync(new TaskStateChangedEvent
            {
                TaskId = id,
                ChangeType = "Enabled"
            }, cancellationToken);

            SignalReschedule();
        }
    }

    public async Task DisableTaskAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (_tasks.TryGetValue(id, out var task))
        {
            task.IsEnabled = false;
            // Clearing NextRunTime removes the task from GetStatus's next-run figure as well as
            // from the loop.
            task.NextRunTime = null;
            _logger.LogInformation("[Scheduler] Task disabled: {Name} ({Id})", task.Name, id);

            await _eventPublisher.PublishAsync(new TaskStateChangedEvent
            {
                TaskId = id,
                ChangeType = "Disabled"
            }, cancellationToken);

            SignalReschedule();
        }
    }

    /// <summary>
    /// Runs the task at once in the caller's flow, enabled or not, and counts toward ExecutionCount
    /// and RepeatCount like a scheduled run. No reschedule signal is sent: if the loop later wakes
    /// for the old time, ExecuteDueTasksAsync checks due times again and runs only what is due
    /// then. Unknown Ids are ignored.
    /// </summary>
    public async Task TriggerTaskAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (_tasks.TryGetValue(id, out var task))
        {
            _logger.LogInformation("[Scheduler] Manual trigger: {Name} ({Id})", task.Name, id);
            await ExecuteTaskAsync(task, cancellationToken);
        }
    }

    #endregion

    #region Persistence

    /// <summary>
    /// Replaces the whole task set. Enabled tasks get fresh next times computed from now, while
    /// loaded history such as ExecutionCount and LastRunTime is kept, so RepeatCount limits and the
    /// last-run checks still apply.
    /// </summary>
    public Task LoadTasksAsync(List<ScheduledTask> tasks, CancellationToken cancellationToken = default)
    {
        // Clearing and refilling are separate steps, so a reader in between can see a partial set.
        _tasks.Clear();
        foreach (var task in tasks)
        {
            if (task.IsEnabled)
            {
                task.NextRunTime = CalculateNextRunTime(task);
            }
            _tasks[task.Id] = task;
        }

        _logger.LogInformation("[Scheduler] Loaded {Count} tasks from workspace ({Enabled} enabled)",
            tasks.Count, tasks.Count(t => t.IsEnabled));

        SignalReschedule();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the live instances, disabled ones included, in dictionary order without sorting.
    /// </summary>
    public Task<List<ScheduledTask>> GetTasksForSaveAsync(CancellationToken cancellationToken = default)
    {
        var list = _tasks.Values.ToList();
        return Task.FromResult(list);
    }

    #endregion

    #region Execution Log

    public IReadOnlyList<TaskExecutionLog> GetExecutionLog()
    {
        // Reversing the queue snapshot gives newest first.
        return _executionLog.Reverse().ToList();
    }

    /// <summary>
    /// NextRunTime is the earliest among enabled tasks that have one, or null if none has one.
    /// </summary>
    public SchedulerStatus GetStatus()
    {
        var all = _tasks.Values.ToList();
        var enabled = all.Where(t => t.IsEnabled).ToList();

        return new SchedulerStatus
        {
            IsRunning = IsRunning,
            TotalTasks = all.Count,
            EnabledTasks = enabled.Count,
            NextRunTime = enabled
                .Where(t => t.NextRunTime.HasValue)
                .OrderBy(t => t.NextRunTime)
                .FirstOrDefault()?.NextRunTime,
            TotalExecutions = _totalExecutions
        };
    }

    #endregion

    #region Scheduling Internals

    /// <summary>
    /// The earliest NextRunTime wins; ties fall to dictionary order. Null when no enabled task has
    /// a next time, which sends the loop into its unbounded wait.
    /// </summary>
    private ScheduledTask? GetNextDueTask()
    {
        return _tasks.Values
            .Where(t => t.IsEnabled && t.NextRunTime.HasValue)
            .OrderBy(t => t.NextRunTime)
            .FirstOrDefault();
    }

    private async Task ExecuteDueTasksAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Uses a fresh now, so every task whose time has come runs in this pass, in NextRunTime
        // order, not only the one the loop waited for. The list is a snapshot; changes made by the
        // actions themselves are seen on the next pass.
        var dueTasks = _tasks.Values
            .Where(t => t.IsEnabled && t.NextRunTime.HasValue && t.NextRunTime.Value <= now)
            .OrderBy(t => t.NextRunTime)
            .ToList();

        foreach (var task in dueTasks)
        {
            // Stops between tasks on shutdown; a task already dispatched still receives ct.
            if (ct.IsCancellationRequested)
                break;

            await ExecuteTaskAsync(task, ct);
        }
    }

    /// <summary>
    /// Runs one task and updates it in place: dispatch, record the status, raise ExecutionCount,
    /// recompute NextRunTime, maybe auto-disable, then log and publish. Only exceptions from
    /// DispatchActionAsync are caught here.
    /// </summary>
    private async Task ExecuteTaskAsync(ScheduledTask task, CancellationToken ct)
    {
        // ExecutedAt is taken before dispatch and LastRunTime after it, so they differ by the
        // action's duration. ExecutionNumber is the count this run will reach.
        var logEntry = new TaskExecutionLog
        {
            TaskId = task.Id,
            TaskName = task.Name,
            ActionType = task.ActionType.ToString(),
            ExecutedAt = DateTimeOffset.UtcNow,
            ExecutionNumber = task.ExecutionCount + 1
        };

        string? errorMessage = null;
        bool success;

        try
        {
            // A normal return counts as success even when some targets of a multi-target action
            // failed and were only logged.
            await DispatchActionAsync(task, ct);
            success = true;
            task.LastRunStatus = "Success";

            _logger.LogInformation("[Scheduler] Task executed: {Name} ({ActionType})",
                task.Name, task.ActionType);
        }
        catch (Exception ex)
        {
            // The message is stored both as the run's error and, with an "Error: " prefix, as
            // LastRunStatus.
            success = false;
            errorMessage = ex.Message;
            task.LastRunStatus = $"Error: {ex.Message}";

            _logger.LogWarning(ex, "[Scheduler] Task '{Name}' failed: {Error}",
                task.Name, ex.Message);
        }

        // Update execution log with success/failure
        logEntry = new TaskExecutionLog
        {
            Id = logEntry.Id,
            TaskId = logEntry.TaskId,
            TaskName = logEntry.TaskName,
            ActionType = logEntry.ActionType,
            ExecutedAt = logEntry.ExecutedAt,
            ExecutionNumber = logEntry.ExecutionNumber,
            Success = success,
            ErrorMessage = errorMessage
        };

        // Update task state
        task.LastRunTime = DateTimeOffset.UtcNow;
        // Raised before CalculateNextRunTime so the RepeatCount check sees this run. Example:
        // RepeatCount 3 on the third run gives ExecutionCount 3, the check 3 >= 3 returns null,
        // and the task is auto-disabled below.
        task.ExecutionCount++;

        // Recalculate next run time
        task.NextRunTime = CalculateNextRunTime(task);

        // Auto-disable tasks that have completed (no more runs)
        if (task.NextRunTime == null && task.IsEnabled && task.TriggerType != TriggerType.AirAlert)
        {
            // AirAlert tasks always get null from CalculateNextRunTime, so without the AirAlert
            // exclusion an alarm trigger would disable them. A passed OneTime, an exhausted
            // RepeatCount, a passed EndTime or an empty WeekdayMask ends here.
            task.IsEnabled = false;
            _logger.LogInformation("[Scheduler] Task '{Name}' auto-disabled (expired/completed)", task.Name);
        }

        // Store execution log
        _executionLog.Enqueue(logEntry);
        // Keeps at most 1000 entries by dropping the oldest.
        while (_executionLog.Count > MaxLogEntries)
            _executionLog.TryDequeue(out _);

        Interlocked.Increment(ref _totalExecutions);

        // Carries the recomputed NextRunTime and count, so listeners see the schedule after this
        // run, including null for a task just auto-disabled.
        await _eventPublisher.PublishAsync(new TaskExecutedEvent
        {
            TaskId = task.Id,
            TaskName = task.Name,
            ActionType = task.ActionType.ToString(),
            Success = success,
            ErrorMessage = errorMessage,
            ExecutedAt = logEntry.ExecutedAt,
            NextRunTime = task.NextRunTime,
            ExecutionCount = task.ExecutionCount
        }, ct);
    }

    #endregion

    #region Trigger Calculation

    /// <summary>
    /// Calculate the next occurrence time based on trigger type.
    /// Returns null if no more occurrences are possible (expired, exhausted).
    /// </summary>
    private DateTimeOffset? CalculateNextRunTime(ScheduledTask task)
    {
        if (task.TriggerType == TriggerType.AirAlert)
            return null; // AirAlert tasks are fired by the alarm monitor, never auto-scheduled

        // One timestamp serves every check below. The EndTime and RepeatCount checks come before
        // any trigger math, so an expired or exhausted task yields null whatever its trigger.
        var now = DateTimeOffset.UtcNow;

        // Check if past end time
        if (task.EndTime.HasValue && now >= task.EndTime.Value)
            return null;

        // Check repeat limit
        if (task.RepeatCount.HasValue && task.ExecutionCount >= task.RepeatCount.Value)
            return null;

        // Start from current time or task start time, whichever is later
        var earliest = now > task.StartTime ? now : task.StartTime;

        // Resolve target timezone
        System.TimeZoneInfo tz;
        // An unknown zone id falls back to UTC with a warning, so the task still runs, at UTC
        // wall-clock times.
        try
        {
            tz = System.TimeZoneInfo.FindSystemTimeZoneById(task.TimeZoneId);
        }
        catch (System.TimeZoneNotFoundException)
        {
            _logger.LogWarning("[Scheduler] Unknown timezone '{Tz}' for task '{Name}', using UTC",
                task.TimeZoneId, task.Name);
            tz = System.TimeZoneInfo.Utc;
        }

        // Once ignores earliest and returns StartTime only while it is still ahead, so after its
        // run it yields null. Interval, Cron and PrayerTime count from earliest, the later of now
        // and StartTime. Daily and Weekly get now, and yield null while StartTime is on a later
        // calendar day in the task's zone. Trigger types not listed yield null.
        var result = task.TriggerType switch
        {
            TriggerType.Once => task.StartTime > now ? task.StartTime : null,
            TriggerType.Interval => CalculateIntervalNext(task, earliest),
            TriggerType.Daily => IsStartDateInFuture(task.StartTime, now, tz) ? null : CalculateDailyNext(task, now, tz),
            TriggerType.Weekly => IsStartDateInFuture(task.StartTime, now, tz) ? null : CalculateWeeklyNext(task, now, tz),
            TriggerType.Cron => CalculateCronNext(task.TriggerConfig, earliest, tz),
            TriggerType.PrayerTime => CalculatePrayerNext(task, earliest, tz),
            _ => null
        };

        // Respect end time
        if (result.HasValue && task.EndTime.HasValue && result.Value > task.EndTime.Value)
            return null;

        return result;
    }

    /// <summary>
    /// Adds IntervalSeconds to earliest, or 60 s when it is zero or negative. Since earliest is at
    /// least now, each next run counts from when the calculation happens. Example: StartTime 10:00,
    /// now 09:00, IntervalSeconds 300 gives 10:05; after a run that ends at 10:05:02, the next is
    /// 10:10:02.
    /// </summary>
    private static DateTimeOffset CalculateIntervalNext(ScheduledTask task, DateTimeOffset earliest)
    {
        var interval = TimeSpan.FromSeconds(task.IntervalSeconds > 0 ? task.IntervalSeconds : 60);
        return earliest.Add(interval);
    }

    /// <summary>
    /// earliest is the current time here. Returns today's occurrence of the target time in tz, or
    /// tomorrow's when today's is past or not after LastRunTime, as UTC.
    /// </summary>
    private static DateTimeOffset? CalculateDailyNext(ScheduledTask task, DateTimeOffset earliest, TimeZoneInfo tz)
    {
        var nowInTz = TimeZoneInfo.ConvertTime(earliest, tz);

        // The target time is TriggerConfig parsed as a time of day, e.g. "08:30"; an empty or
        // unparseable value falls back to StartTime's local time of day in tz.
        TimeOnly targetTime;
        if (!string.IsNullOrEmpty(task.TriggerConfig))
        {
            if (TimeOnly.TryParse(task.TriggerConfig, out var parsed))
                targetTime = parsed;
            else
                targetTime = TimeOnly.FromTimeSpan(TimeZoneInfo.ConvertTime(task.StartTime, tz).TimeOfDay);
        }
        else
        {
            targetTime = TimeOnly.FromTimeSpan(TimeZoneInfo.ConvertTime(task.StartTime, tz).TimeOfDay);
        }

        // Today's candidate takes the zone offset at the current local time. Tomorrow's below
        // takes it at the target time itself, so a DST change before tomorrow's run shows in its
        // offset.
        var todayCandidate = new DateTimeOffset(nowInTz.Date.Year, nowInTz.Date.Month, nowInTz.Date.Day,
            targetTime.Hour, targetTime.Minute, targetTime.Second, tz.GetUtcOffset(nowInTz.DateTime));

        // Requiring a time after LastRunTime stops an occurrence that already ran from coming
        // back. Example: with a target of 08:00 local and now 09:15 local, today's 08:00 is before
        // now, so tomorrow at 08:00 is chosen.
        if (todayCandidate >= earliest && todayCandidate > (task.LastRunTime ?? DateTimeOffset.MinValue))
            return todayCandidate.ToUniversalTime();

        var tomorrowDate = nowInTz.Date.AddDays(1);
        var tomorrowCandidate = new DateTimeOffset(tomorrowDate.Year, tomorrowDate.Month, tomorrowDate.Day,
            targetTime.Hour, targetTime.Minute, targetTime.Second,
            tz.GetUtcOffset(tomorrowDate + targetTime.ToTimeSpan()));

        return tomorrowCandidate.ToUniversalTime();
    }

    /// <summary>
    /// Works like CalculateDailyNext but only on days whose bit is set in WeekdayMask; a zero mask
    /// gives null.
    /// </summary>
    private static DateTimeOffset? CalculateWeeklyNext(ScheduledTask task, DateTimeOffset earliest, TimeZoneInfo tz)
    {
        if (task.WeekdayMask == 0)
            return null;

        var nowInTz = TimeZoneInfo.ConvertTime(earliest, tz);

        TimeOnly targetTime;
        if (!string.IsNullOrEmpty(task.TriggerConfig) && TimeOnly.TryParse(task.TriggerConfig, out var parsed))
            targetTime = parsed;
        else
            targetTime = TimeOnly.FromTimeSpan(TimeZoneInfo.ConvertTime(task.StartTime, tz).TimeOfDay);

        var lastRun = task.LastRunTime ?? DateTimeOffset.MinValue;

        // Days d = 0 to 7 are tried, so today's weekday a week later is reached when today's time
        // has passed. Example: a Wednesday-only mask, now Wednesday 10:00, target 08:00: d = 0
        // fails the time test and d = 7 gives next Wednesday at 08:00.
        for (int d = 0; d < 8; d++)
        {
            var candidateDate = nowInTz.Date.AddDays(d);
            // Bit positions follow DayOfWeek, with Sunday = 0. Example: Monday to Friday is bits 1
            // to 5, mask 62; on a Saturday, d = 0 and 1 are skipped and Monday at d = 2 is taken.
            var dayMask = 1 << (int)candidateDate.DayOfWeek;
            if ((task.WeekdayMask & dayMask) == 0)
                continue;

            // The offset is read at each candidate's own local date and time, so every day follows
            // DST in tz.
            var offset = tz.GetUtcOffset(candidateDate + targetTime.ToTimeSpan());
            var candidate = new DateTimeOffset(candidateDate.Year, candidateDate.Month, candidateDate.Day,
                targetTime.Hour, targetTime.Minute, targetTime.Second, offset);

            if (candidate >= earliest && candidate > lastRun)
                return candidate.ToUniversalTime();
        }

        // Reached only when no set weekday in the eight days tried gives a time after both
        // earliest and LastRunTime.
        return null;
    }

    /// <summary>
    /// Checks if start date is in the future (in calendar days) relative to today in the given timezone.
    /// If true, daily/weekly tasks shouldn't run yet.
    /// </summary>
    private static bool IsStartDateInFuture(DateTimeOffset startTime, DateTimeOffset now, TimeZoneInfo tz)
    {
        // Compares calendar dates in tz, not instants, so a StartTime later today does not count
        // as future.
        var startDate = TimeZoneInfo.ConvertTime(startTime, tz).Date;
        var nowDate = TimeZoneInfo.ConvertTime(now, tz).Date;
        return startDate > nowDate;
    }

    /// <summary>
    /// Returns the first cron occurrence after earliest, evaluated in tz, as a UTC DateTimeOffset;
    /// an empty expression yields null, and one that fails to parse yields null with a warning.
    /// </summary>
    private DateTimeOffset? CalculateCronNext(string cronExpression, DateTimeOffset earliest, TimeZoneInfo tz)
    {
        if (string.IsNullOrWhiteSpace(cronExpression))
            return null;

        try
        {
            // Support both 5-field (standard) and 6-field (with seconds) cron expressions
            CronExpression expression;
            if (cronExpression.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 6)
                expression = CronExpression.Parse(cronExpression, CronFormat.IncludeSeconds);
            else
                expression = CronExpression.Parse(cronExpression);

            // With inclusive: false, an occurrence exactly at earliest is passed over for the next
            // one. Null from Cronos means the expression has no later occurrence.
            var next = expression.GetNextOccurrence(earliest.UtcDateTime, tz, inclusive: false);
            if (next == null)
                return null;

            // Cronos returns the occurrence as a UTC DateTime
            return new DateTimeOffset(next.Value, TimeSpan.Zero);
        }
        catch (CronFormatException ex)
        {
            _logger.LogWarning("[Scheduler] Invalid cron expression '{Cron}': {Error}", cronExpression, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Needs VenueLatitude and VenueLongitude in settings and a JSON TriggerConfig holding a Prayer
    /// name (case-insensitive) and OffsetMinutes. A missing venue location, invalid JSON, a JSON
    /// null config or an unknown prayer name logs a warning and yields null, leaving the task
    /// unscheduled.
    /// </summary>
    private DateTimeOffset? CalculatePrayerNext(ScheduledTask task, DateTimeOffset earliest, TimeZoneInfo tz)
    {
        // Resolve venue location from settings
        if (_appSettings.VenueLatitude is not { } lat || _appSettings.VenueLongitude is not { } lon)
        {
            _logger.LogWarning("[Scheduler] Task '{Name}' uses PrayerTime trigger but venue location is not configured", task.Name);
            return null;
        }

        // Parse trigger config
        PrayerTriggerConfig? config;
        try
        {
            // Uses the source-generated ApiJsonContext metadata for PrayerTriggerConfig rather
            // than reflection.
            config = JsonSerializer.Deserialize(task.TriggerConfig, ApiJsonContext.Default.PrayerTriggerConfig);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning("[Scheduler] Task '{Name}' has invalid PrayerTime config: {Error}", task.Name, ex.Message);
            return null;
        }

        if (config is null)
        {
            _logger.LogWarning("[Scheduler] Task '{Name}' has empty PrayerTime config", task.Name);
            return null;
        }

        if (!Enum.TryParse<Prayer>(config.Prayer, ignoreCase: true, out var prayer))
        {
            _logger.LogWarning("[Scheduler] Task '{Name}' has unknown prayer name '{Prayer}'", task.Name, config.Prayer);
            return null;
        }

        // Try today + tomorrow to find the nearest upcoming prayer
        var localDate = TimeZoneInfo.ConvertTime(earliest, tz);
        // OffsetMinutes shifts the computed time and may be negative. Example: -10 with a prayer
        // at 18:40 local targets 18:30.
        var offset = TimeSpan.FromMinutes(config.OffsetMinutes);

        // Tries today, then tomorrow: when today's shifted time is not after earliest, tomorrow's
        // is taken. Null comes only when neither day's time is after earliest.
        for (int dayOffset = 0; dayOffset <= 1; dayOffset++)
        {
            // The date comes from the local clock in tz, so "today" means the venue-zone date, not
            // the UTC date.
            var date = DateOnly.FromDateTime(localDate.DateTime.AddDays(dayOffset));
            var times = _prayerCalculator.Calculate(
                date, lat, lon, tz,
                _appSettings.PrayerMethod,
                _appSettings.AsrMethod,
                _appSettings.HighLatitudeRule);

            // The calculation method, Asr method and high-latitude rule passed above come from
            // settings; For then picks the configured prayer from the day's set.
            var prayerTime = times.For(prayer) + offset;

            if (prayerTime > earliest)
                return prayerTime.ToUniversalTime();
        }

        return null;
    }

    #endregion

    #region Action Execution

    /// <summary>
    /// Maps ActionType to a handler; a value with no case throws, and ExecuteTaskAsync records that
    /// as a failed run. EnableTask, DisableTask and InvertTask act on another task in _tasks
    /// through TargetId and do nothing when TargetId is null.
    /// </summary>
    private async Task DispatchActionAsync(ScheduledTask task, CancellationToken ct)
    {
        var action = task.ActionType;
        switch (action)
        {
            case ActionType.PlayerControl:
                await ExecutePlayerControlAsync(task, ct);
                break;

            case ActionType.ZoneControl:
                await ExecuteZoneControlAsync(task, ct);
                break;

            case ActionType.JinglePlay:
                await ExecuteJinglePlayAsync(task, ct);
                break;

            case ActionType.SaveWorkspace:
                await _workspaceManager.SaveAsync(_workspaceManager.DefaultWorkspacePath, ct);
                break;

            case ActionType.EnableTask:
                if (task.TargetId.HasValue)
                    await EnableTaskAsync(task.TargetId.Value, ct);
                break;

            case ActionType.DisableTask:
                if (task.TargetId.HasValue)
                    await DisableTaskAsync(task.TargetId.Value, ct);
                break;

            case ActionType.InvertTask:
                if (task.TargetId.HasValue)
                    await InvertTaskInternalAsync(task.TargetId.Value, ct);
                break;

            case ActionType.PlayerVolume:
                await ExecutePlayerVolumeAsync(task, ct);
                break;

            case ActionType.ZoneVolume:
                await ExecuteZoneVolumeAsync(task, ct);
                break;

            case ActionType.RoutingControl:
                await ExecuteRoutingControlAsync(task, ct);
                break;

            default:
                throw new InvalidOperationException($"Unknown action type: {task.ActionType}");
        }
    }

    /// <summary>
    /// Applies one command to each resolved player. With one target, any error, an unknown command
    /// included, fails the run. With several, each failure is logged and the loop moves on, so the
    /// run still counts as a success.
    /// </summary>
    private async Task ExecutePlayerControlAsync(ScheduledTask task, CancellationToken ct)
    {
        var parameters = ParseParameters(task.ActionParameters);
        var command = GetStringParam(parameters, "command", "");
        // Targets come from a targetIds array in ActionParameters, else from TargetId.
        var targetIds = ResolveTargetIds(parameters, task.TargetId);

        if (targetIds.Length == 0)
            throw new InvalidOperationException("PlayerControl requires at least one target (Player ID)");

        foreach (var playerId in targetIds)
        {
            try
            {
                var player = await _playerManager.GetByIdAsync(playerId, ct);
                if (player is null)
                {
                    _logger.LogWarning("[Scheduler] Player {PlayerId} not found, skipping", playerId);
                    continue;
                }

                // Commands are case-sensitive string matches; the default empty command throws as
                // unknown.
                switch (command)
                {
                    case "play":
                        await _playerManager.PlayAsync(playerId, ct);
                        break;
                    case "pause":
                        await _playerManager.PauseAsync(playerId, ct);
                        break;
                    case "stop":
                        await _playerManager.StopAsync(playerId, ct);
                        break;
                    case "togglePlay":
                        // Playing pauses, and any other state, Stopped included, plays.
                        if (player.State == PlaybackState.Playing)
                            await _playerManager.PauseAsync(playerId, ct);
                        else
                            await _playerManager.PlayAsync(playerId, ct);
                        break;
                    case "next":
                        await _playerManager.NextTrackAsync(playerId, ct);
                        break;
                    case "previous":
                        await _playerManager.PreviousTrackAsync(playerId, ct);
                        break;
                    case "mute":
                        // Mute state is set on the fetched player object and saved through
                        // UpdateAsync.
                        player.IsMuted = true;
                        await _playerManager.UpdateAsync(player, ct);
                        break;
                    case "unmute":
                        player.IsMuted = false;
                        await _playerManager.UpdateAsync(player, ct);
                        break;
                    case "toggleMute":
                        player.IsMuted = !player.IsMuted;
                        await _playerManager.UpdateAsync(player, ct);
                        break;
                    case "loadPlaylist":
                        // Without a parseable playlistId nothing happens and no error is raised;
                        // with one, the playlist is set and playback starts.
                        var playlistId = GetGuidParam(parameters, "playlistId");
                        if (playlistId.HasValue)
                        {
                            await _playerManager.SetPlaylistAsync(playerId, playlistId.Value, ct);
                            await _playerManager.PlayAsync(playerId, ct);
                        }
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown player command: {command}");
                }
            }
            catch (Exception ex) when (targetIds.Length > 1)
            {
                _logger.LogWarning(ex,
                    "[Scheduler] Failed to execute {Command} on player {PlayerId}", command, playerId);
            }
        }
    }

    /// <summary>
    /// Uses the same per-target error handling as ExecutePlayerControlAsync; only mute, unmute and
    /// toggleMute are accepted.
    /// </summary>
    private async Task ExecuteZoneControlAsync(ScheduledTask task, CancellationToken ct)
    {
        var parameters = ParseParameters(task.ActionParameters);
        var command = GetStringParam(parameters, "command", "");
        var targetIds = ResolveTargetIds(parameters, task.TargetId);

        if (targetIds.Length == 0)
            throw new InvalidOperationException("ZoneControl requires at least one target (Zone ID)");

        foreach (var zoneId in targetIds)
        {
            try
            {
                var zone = await _zoneManager.GetByIdAsync(zoneId, ct);
                if (zone is null)
                {
                    _logger.LogWarning("[Scheduler] Zone {ZoneId} not found, skipping", zoneId);
                    continue;
                }

                switch (command)
                {
                    case "mute":
                        await _zoneManager.SetMuteAsync(zoneId, true, ct);
                        break;
                    case "unmute":
                        await _zoneManager.SetMuteAsync(zoneId, false, ct);
                        break;
                    case "toggleMute":
                        // The toggle reads IsMuted from the zone fetched just above, so it flips
                        // the state as of this run.
                        await _zoneManager.SetMuteAsync(zoneId, !zone.IsMuted, ct);
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown zone command: {command}");
                }
            }
            catch (Exception ex) when (targetIds.Length > 1)
            {
                _logger.LogWarning(ex,
                    "[Scheduler] Failed to execute {Command} on zone {ZoneId}", command, zoneId);
            }
        }
    }

    /// <summary>
    /// TargetId names the jingle here, not a player; a missing TargetId or an unknown jingle throws
    /// and fails the run.
    /// </summary>
    private async Task ExecuteJinglePlayAsync(ScheduledTask task, CancellationToken ct)
    {
        if (!task.TargetId.HasValue)
            throw new InvalidOperationException("JinglePlay requires a TargetId (Jingle ID)");

        var jingle = await _jingleManager.GetByIdAsync(task.TargetId.Value)
            ?? throw new InvalidOperationException($"Jingle {task.TargetId} not found");

        var parameters = ParseParameters(task.ActionParameters);
        var targetTypeStr = GetStringParam(parameters, "targetType", "Players");
        // targetType defaults to Players when it is missing or not a JingleTargetType name
        // (case-insensitive).
        if (!Enum.TryParse<JingleTargetType>(targetTypeStr, true, out var targetType))
            targetType = JingleTargetType.Players;

        var targetIds = GetGuidArrayParam(parameters, "targetIds");

        // An empty or missing targetIds array plays nothing and still counts as a success.
        if (targetIds.Length > 0)
        {
            await _jingleManager.PlayAsync(task.TargetId.Value, targetType, targetIds);
        }
    }

    private async Task ExecutePlayerVolumeAsync(ScheduledTask task, CancellationToken ct)
    {
        var parameters = ParseParameters(task.ActionParameters);
        // volume defaults to 1.0 when it is missing or not a JSON number; a string such as "0.5"
        // counts as missing. It is narrowed to float before being wrapped in Level.
        var volume = GetDoubleParam(parameters, "volume", 1.0);
        var targetIds = ResolveTargetIds(parameters, task.TargetId);

        if (targetIds.Length == 0)
            throw new InvalidOperationException("PlayerVolume requires at least one target (Player ID)");

        foreach (var playerId in targetIds)
        {
            try
            {
                var player = await _playerManager.GetByIdAsync(playerId, ct);
                if (player is null)
                {
                    _logger.LogWarning("[Scheduler] Player {PlayerId} not found, skipping", playerId);
                    continue;
                }
                player.Volume = new Core.Domain.ValueObjects.Level((float)volume);
                await _playerManager.UpdateAsync(player, ct);
            }
            catch (Exception ex) when (targetIds.Length > 1)
            {
                _logger.LogWarning(ex,
                    "[Scheduler] Failed to set volume on player {PlayerId}", playerId);
            }
        }
    }

    /// <summary>
    /// Mirrors ExecutePlayerVolumeAsync for zones; the zone lookup only checks that the zone exists
    /// before SetVolumeAsync.
    /// </summary>
    private async Task ExecuteZoneVolumeAsync(ScheduledTask task, CancellationToken ct)
    {
        var parameters = ParseParameters(task.ActionParameters);
        var volume = GetDoubleParam(parameters, "volume", 1.0);
        var targetIds = ResolveTargetIds(parameters, task.TargetId);

        if (targetIds.Length == 0)
            throw new InvalidOperationException("ZoneVolume requires at least one target (Zone ID)");

        foreach (var zoneId in targetIds)
        {
            try
            {
                var zone = await _zoneManager.GetByIdAsync(zoneId, ct);
                if (zone is null)
                {
                    _logger.LogWarning("[Scheduler] Zone {ZoneId} not found, skipping", zoneId);
                    continue;
                }
                await _zoneManager.SetVolumeAsync(zoneId, new Core.Domain.ValueObjects.Level((float)volume), ct);
            }
            catch (Exception ex) when (targetIds.Length > 1)
            {
                _logger.LogWarning(ex,
                    "[Scheduler] Failed to set volume on zone {ZoneId}", zoneId);
            }
        }
    }

    /// <summary>
    /// Routes or unroutes each resolved player to the same zoneIds list. Players come from
    /// targetIds or TargetId, zones from a separate zoneIds array, and both must be non-empty or
    /// the run fails before any call.
    /// </summary>
    private async Task ExecuteRoutingControlAsync(ScheduledTask task, CancellationToken ct)
    {
        var parameters = ParseParameters(task.ActionParameters);
        var action = GetStringParam(parameters, "action", "");
        var zoneIds = GetGuidArrayParam(parameters, "zoneIds");
        var targetIds = ResolveTargetIds(parameters, task.TargetId);

        if (targetIds.Length == 0)
            throw new InvalidOperationException("RoutingControl requires at least one target (Player ID)");

        if (zoneIds.Length == 0)
            throw new InvalidOperationException("RoutingControl requires zoneIds");

        foreach (var playerId in targetIds)
        {
            try
            {
                switch (action)
                {
                    case "route":
                        // With several players, an unknown or missing action is logged and skipped
                        // per player, just like a failed router call.
                        await _matrixRouter.RouteAsync(playerId, zoneIds, false, ct);
                        break;
                    case "unroute":
                        await _matrixRouter.UnrouteAsync(playerId, zoneIds, ct);
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown routing action: {action}");
                }
            }
            catch (Exception ex) when (targetIds.Length > 1)
            {
                _logger.LogWarning(ex,
                    "[Scheduler] Failed to execute routing {Action} on player {PlayerId}", action, playerId);
            }
        }
    }

    /// <summary>
    /// Flips the target task's IsEnabled through the public enable and disable methods, so it gets
    /// the same recalculation, event and reschedule signal. Unknown ids are ignored. A task that
    /// inverts itself disables itself mid-run; ExecuteTaskAsync then recomputes its NextRunTime but
    /// leaves it disabled.
    /// </summary>
    private async Task InvertTaskInternalAsync(Guid targetTaskId, CancellationToken ct)
    {
        if (_tasks.TryGetValue(targetTaskId, out var targetTask))
        {
            if (targetTask.IsEnabled)
                await DisableTaskAsync(targetTaskId, ct);
            else
                await EnableTaskAsync(targetTaskId, ct);
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Cancelling the current linked source wakes the loop; the loop replaces it, so several
    /// signals before the loop wakes fold into one new look.
    /// </summary>
    private void SignalReschedule()
    {
        try
        {
            _rescheduleSignal?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // CTS was disposed during service stop
        }
    }

    /// <summary>
    /// Dispose the current linked CTS and create a new one for the next wait iteration.
    /// </summary>
    private void ResetRescheduleSignal(CancellationToken stoppingToken)
    {
        // The new source is in place before the old one is disposed; a SignalReschedule that still
        // holds the disposed one swallows its ObjectDisposedException.
        var old = _rescheduleSignal;
        _rescheduleSignal = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        old?.Dispose();
    }

    /// <summary>
    /// Yields default(JsonElement), whose ValueKind is Undefined, for invalid or null JSON; every
    /// Get*Param helper then falls back to its default.
    /// </summary>
    private static JsonElement ParseParameters(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is needed because the JsonDocument is disposed on return; the cloned element
            // no longer depends on it.
            return doc.RootElement.Clone();
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Yields defaultValue when the element is not an object, lacks the property or holds JSON
    /// null; a present value that is not a string makes GetString throw to the caller.
    /// </summary>
    private static string GetStringParam(JsonElement element, string name, string defaultValue = "")
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var prop))
        {
            return prop.GetString() ?? defaultValue;
        }
        return defaultValue;
    }

    /// <summary>
    /// Null when the property is missing, JSON null or not a valid GUID string.
    /// </summary>
    private static Guid? GetGuidParam(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var prop))
        {
            var str = prop.GetString();
            if (str != null && Guid.TryParse(str, out var guid))
                return guid;
        }
        return null;
    }

    /// <summary>
    /// Only JSON numbers count; every other kind gets the default.
    /// </summary>
    private static double GetDoubleParam(JsonElement element, string name, double defaultValue = 0)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var prop) &&
            prop.ValueKind == JsonValueKind.Number)
        {
            return prop.GetDouble();
        }
        return defaultValue;
    }

    /// <summary>
    /// Resolve target entity IDs from action parameters.
    /// Prefers targetIds array; falls back to single TargetId for backward compat.
    /// </summary>
    private static Guid[] ResolveTargetIds(JsonElement parameters, Guid? singleTargetId)
    {
        // A non-empty targetIds array wins and TargetId is then ignored. Example: targetIds [A, B]
        // with TargetId C gives [A, B]; no usable array gives [C]; neither gives an empty array,
        // which every caller rejects. An array whose items all fail to parse counts as empty.
        var arr = GetGuidArrayParam(parameters, "targetIds");
        if (arr.Length > 0)
            return arr;

        if (singleTargetId.HasValue)
            return [singleTargetId.Value];

        return [];
    }

    /// <summary>
    /// Keeps string items that parse as GUIDs and drops JSON nulls and invalid strings; a number or
    /// other non-string item makes GetString throw. Yields an empty array when the property is
    /// missing or not an array.
    /// </summary>
    private static Guid[] GetGuidArrayParam(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var prop) &&
            prop.ValueKind == JsonValueKind.Array)
        {
            var list = new List<Guid>();
            foreach (var item in prop.EnumerateArray())
            {
                var str = item.GetString();
                if (str != null && Guid.TryParse(str, out var guid))
                    list.Add(guid);
            }
            return [.. list];
        }
        return [];
    }

    #endregion
}
