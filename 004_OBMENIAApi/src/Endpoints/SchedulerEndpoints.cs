/*
 * Exposes the scheduler over HTTP under /api/scheduler so clients can list, read, create,
 * partially update, delete, duplicate, enable, disable and manually trigger tasks, and read status
 * and the execution log. Every handler first returns 401 when AuthContext.RequireAuth reports
 * true, and the handlers that change or run tasks also return 403 when RequireOperator reports
 * true. Trigger and action types arrive as text and are parsed into enums. Air-alert triggers are
 * gated by a license feature and normalized through AirAlertTriggerConfig before storage. The
 * create, update, delete, duplicate, enable and disable handlers call
 * IWorkspaceManager.MarkDirtyAsync after the scheduler call returns, while the trigger handler
 * does not, and ToResponse converts each entity into the response contract.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Maps scheduler endpoints for task management.
/// </summary>
public static class SchedulerEndpoints
{
    /// <summary>
    /// Registers every route on one group, so each path below is relative to /api/scheduler. The
    /// Produces and WithName calls only describe the endpoints for metadata and link generation;
    /// the status codes actually sent come from the typed results each handler returns.
    /// </summary>
    public static void MapSchedulerEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/scheduler")
            .WithTags("Scheduler");

        // Task CRUD
        group.MapGet("tasks", GetAllTasks)
            .WithName("GetAllScheduledTasks")
            .WithSummary("Get all scheduled tasks")
            .Produces<ScheduledTaskResponse[]>(StatusCodes.Status200OK);

        // The {id:guid} constraint means a segment that is not a GUID never matches this route, so
        // the handler runs only with a parsed Guid.
        group.MapGet("tasks/{id:guid}", GetTask)
            .WithName("GetScheduledTask")
            .WithSummary("Get a scheduled task by ID")
            .Produces<ScheduledTaskResponse>(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status404NotFound);

        // The Produces list omits 401 even though the handler can return Unauthorized; the same
        // holds for the other routes, so the metadata does not cover every result.
        group.MapPost("tasks", CreateTask)
            .WithName("CreateScheduledTask")
            .WithSummary("Create a new scheduled task")
            .Produces<ScheduledTaskResponse>(StatusCodes.Status201Created)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden);

        group.MapPut("tasks/{id:guid}", UpdateTask)
            .WithName("UpdateScheduledTask")
            .WithSummary("Update an existing scheduled task")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        group.MapDelete("tasks/{id:guid}", DeleteTask)
            .WithName("DeleteScheduledTask")
            .WithSummary("Delete a scheduled task")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        // Task operations
        group.MapPost("tasks/{id:guid}/duplicate", DuplicateTask)
            .WithName("DuplicateScheduledTask")
            .WithSummary("Duplicate an existing scheduled task (clone is created disabled)")
            .Produces<ScheduledTaskResponse>(StatusCodes.Status201Created)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        group.MapPost("tasks/{id:guid}/enable", EnableTask)
            .WithName("EnableScheduledTask")
            .WithSummary("Enable a scheduled task")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        group.MapPost("tasks/{id:guid}/disable", DisableTask)
            .WithName("DisableScheduledTask")
            .WithSummary("Disable a scheduled task")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        group.MapPost("tasks/{id:guid}/trigger", TriggerTask)
            .WithName("TriggerScheduledTask")
            .WithSummary("Manually trigger a scheduled task")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        // Scheduler status and log
        group.MapGet("status", GetStatus)
            .WithName("GetSchedulerStatus")
            .WithSummary("Get scheduler operational status")
            .Produces<SchedulerStatusResponse>(StatusCodes.Status200OK);

        group.MapGet("log", GetExecutionLog)
            .WithName("GetSchedulerExecutionLog")
            .WithSummary("Get task execution log")
            .Produces<TaskExecutionLogResponse[]>(StatusCodes.Status200OK);
    }

    /// <summary>
    /// Returns the whole task list mapped through ToResponse; an empty store yields an empty JSON
    /// array rather than 404.
    /// </summary>
    private static async Task<Results<Ok<ScheduledTaskResponse[]>, UnauthorizedHttpResult>> GetAllTasks(
        AuthContext authContext,
        IScheduler scheduler)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        var tasks = await scheduler.GetAllTasksAsync();
        var response = tasks.Select(ToResponse).ToArray();
        return TypedResults.Ok(response);
    }

    private static async Task<Results<Ok<ScheduledTaskResponse>, NotFound, UnauthorizedHttpResult>> GetTask(
        Guid id,
        AuthContext authContext,
        IScheduler scheduler)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        var task = await scheduler.GetTaskByIdAsync(id);
        if (task is null)
            return TypedResults.NotFound();

        return TypedResults.Ok(ToResponse(task));
    }

    /// <summary>
    /// Builds a new, enabled task from the request after validating it in a fixed order: auth
    /// (401), operator role (403), a non-blank name (400), the trigger type, then the action type.
    /// The first failing check decides the response, so a caller without operator rights gets 403
    /// even when the body is also invalid.
    /// </summary>
    internal static async Task<Results<Created<ScheduledTaskResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> CreateTask(
        CreateScheduledTaskRequest request,
        AuthContext authContext,
        IScheduler scheduler,
        IWorkspaceManager workspaceManager,
        LicenseManager licenseManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireOperator())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        if (string.IsNullOrWhiteSpace(request.Name))
            return TypedResults.BadRequest("Name is required");

        // Parsing ignores case, so "airalert" and "AirAlert" both succeed; Enum.TryParse also
        // accepts numeric text.
        if (!Enum.TryParse<TriggerType>(request.TriggerType, true, out var triggerType))
            return TypedResults.BadRequest($"Invalid trigger type: {request.TriggerType}");

        if (!Enum.TryParse<ActionType>(request.ActionType, true, out var actionType))
            return TypedResults.BadRequest($"Invalid action type: {request.ActionType}");

        // A missing trigger config becomes an empty string, so non-air-alert tasks never store
        // null here.
        var triggerConfig = request.TriggerConfig ?? string.Empty;
        if (triggerType == TriggerType.AirAlert)
        {
            // The license check runs before the config is parsed, so an unlicensed caller gets 403
            // even when the config is malformed.
            if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.UkraineAlarm))
                return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

            if (!AirAlertTriggerConfig.TryParse(triggerConfig, out var aaConfig, out var aaError))
                return TypedResults.BadRequest(aaError!);

            // Stores the config re-serialized from the parsed object, not the caller's raw text,
            // so the stored JSON is whatever AirAlertTriggerConfig.ToJson produces.
            triggerConfig = aaConfig!.ToJson();
        }

        // Fills defaults for omitted optional fields: an empty description, "{}" parameters, a
        // start of the current UTC instant, a "UTC" time zone, and zero for the weekday mask and
        // the interval. EndTime, RepeatCount and TargetId stay null when omitted.
        var task = new ScheduledTask
        {
            Name = request.Name,
            Description = request.Description ?? string.Empty,
            TriggerType = triggerType,
            TriggerConfig = triggerConfig,
            ActionType = actionType,
            ActionParameters = request.ActionParameters ?? "{}",
            TargetId = request.TargetId,
            StartTime = request.StartTime ?? DateTimeOffset.UtcNow,
            EndTime = request.EndTime,
            RepeatCount = request.RepeatCount,
            TimeZoneId = request.TimeZoneId ?? "UTC",
            WeekdayMask = request.WeekdayMask ?? 0,
            IntervalSeconds = request.IntervalSeconds ?? 0,
            IsEnabled = true
        };

        // The Location header and body use the entity returned by the scheduler, not the local
        // object, so its Id is whatever CreateTaskAsync put on that instance.
        var created = await scheduler.CreateTaskAsync(task);
        // The workspace is marked dirty only after CreateTaskAsync completes; if that call throws,
        // this line does not run.
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.Created($"/api/scheduler/tasks/{created.Id}", ToResponse(created));
    }

    /// <summary>
    /// Applies a partial update: each field is changed only when the request supplies it, and every
    /// validation finishes before any field of the loaded task is touched. Because of that order, a
    /// 400 or 403 response leaves the entity unmodified.
    /// </summary>
    internal static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> UpdateTask(
        Guid id,
        UpdateScheduledTaskRequest request,
        AuthContext authContext,
        IScheduler scheduler,
        IWorkspaceManager workspaceManager,
        LicenseManager licenseManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireOperator())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var task = await scheduler.GetTaskByIdAsync(id);
        if (task is null)
            return TypedResults.NotFound();

        // A blank or missing trigger type means keep the current one, and triggerType stays null.
        TriggerType? triggerType = null;
        if (!string.IsNullOrWhiteSpace(request.TriggerType))
        {
            if (!Enum.TryParse<TriggerType>(request.TriggerType, true, out var tt))
                return TypedResults.BadRequest($"Invalid trigger type: {request.TriggerType}");
            triggerType = tt;
        }

        // The license is required only when switching a task into AirAlert. A task that is already
        // AirAlert can still be edited without the feature, because the second condition is false
        // for it.
        if (triggerType == TriggerType.AirAlert && task.TriggerType != TriggerType.AirAlert &&
            !LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.UkraineAlarm))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        string? triggerConfig = request.TriggerConfig;
        // Example: a stored AirAlert task and a request that names only a new description. Here
        // effectiveTriggerType is AirAlert and triggerConfig is null, so the stored config is
        // re-parsed and re-serialized. It is then written back through the triggerConfig != null
        // check, and an unparseable stored config makes the whole update fail with 400.
        var effectiveTriggerType = triggerType ?? task.TriggerType;
        if (effectiveTriggerType == TriggerType.AirAlert)
        {
            if (!AirAlertTriggerConfig.TryParse(triggerConfig ?? task.TriggerConfig, out var aaConfig, out var aaError))
                return TypedResults.BadRequest(aaError!);
            triggerConfig = aaConfig!.ToJson();
        }

        // Same rule as the trigger type: a blank value keeps the current action type.
        ActionType? actionType = null;
        if (!string.IsNullOrWhiteSpace(request.ActionType))
        {
            if (!Enum.TryParse<ActionType>(request.ActionType, true, out var at))
                return TypedResults.BadRequest($"Invalid action type: {request.ActionType}");
            actionType = at;
        }

        // A blank name is ignored rather than clearing the name, while an empty Description string
        // is applied, because Description is only checked for null.
        if (!string.IsNullOrWhiteSpace(request.Name)) task.Name = request.Name;
        if (request.Description != null) task.Description = request.Description;
        if (triggerType.HasValue) task.TriggerType = triggerType.Value;
        if (triggerConfig != null) task.TriggerConfig = triggerConfig;
        if (actionType.HasValue) task.ActionType = actionType.Value;
        if (request.ActionParameters != null) task.ActionParameters = request.ActionParameters;
        if (request.TargetId != null) task.TargetId = request.TargetId;
        if (request.StartTime != null) task.StartTime = request.StartTime.Value;
        // ClearEndTime wins over EndTime. For example, ClearEndTime true with an EndTime supplied
        // leaves EndTime null, and ClearEndTime false or null with an EndTime sets it. This flag
        // is the only way to remove an end time, since a null EndTime means no change.
        if (request.ClearEndTime == true)
            task.EndTime = null;
        else if (request.EndTime != null)
            task.EndTime = request.EndTime;
        if (request.RepeatCount != null) task.RepeatCount = request.RepeatCount;
        if (request.TimeZoneId != null) task.TimeZoneId = request.TimeZoneId;
        if (request.WeekdayMask != null) task.WeekdayMask = request.WeekdayMask.Value;
        if (request.IntervalSeconds != null) task.IntervalSeconds = request.IntervalSeconds.Value;

        // The scheduler receives the same instance that GetTaskByIdAsync returned, now modified in
        // place.
        await scheduler.UpdateTaskAsync(task);
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Looks the task up first so a missing id returns 404; DeleteTaskAsync is called only for an
    /// id that existed at lookup time.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DeleteTask(
        Guid id,
        AuthContext authContext,
        IScheduler scheduler,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireOperator())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var task = await scheduler.GetTaskByIdAsync(id);
        if (task is null)
            return TypedResults.NotFound();

        await scheduler.DeleteTaskAsync(id);
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Unlike the other id routes, this one does no separate lookup. It relies on
    /// DuplicateTaskAsync returning null for an unknown id to produce 404, and marks the workspace
    /// dirty only when a clone was returned.
    /// </summary>
    private static async Task<Results<Created<ScheduledTaskResponse>, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DuplicateTask(
        Guid id,
        AuthContext authContext,
        IScheduler scheduler,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireOperator())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var clone = await scheduler.DuplicateTaskAsync(id);
        if (clone is null)
            return TypedResults.NotFound();

        await workspaceManager.MarkDirtyAsync();
        return TypedResults.Created($"/api/scheduler/tasks/{clone.Id}", ToResponse(clone));
    }

    /// <summary>
    /// Checks that the task exists so an unknown id gives 404, then enables it by id and marks the
    /// workspace dirty.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> EnableTask(
        Guid id,
        AuthContext authContext,
        IScheduler scheduler,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireOperator())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var task = await scheduler.GetTaskByIdAsync(id);
        if (task is null)
            return TypedResults.NotFound();

        await scheduler.EnableTaskAsync(id);
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Mirrors EnableTask: 404 for an unknown id, then DisableTaskAsync by id and a dirty mark.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DisableTask(
        Guid id,
        AuthContext authContext,
        IScheduler scheduler,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireOperator())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var task = await scheduler.GetTaskByIdAsync(id);
        if (task is null)
            return TypedResults.NotFound();

        await scheduler.DisableTaskAsync(id);
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Runs a task on request after the same auth, role and existence checks. Nothing here marks
    /// the workspace dirty, so a manual run alone does not flag the workspace as changed from this
    /// handler.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> TriggerTask(
        Guid id,
        AuthContext authContext,
        IScheduler scheduler)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireOperator())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var task = await scheduler.GetTaskByIdAsync(id);
        if (task is null)
            return TypedResults.NotFound();

        await scheduler.TriggerTaskAsync(id);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Synchronous because IScheduler.GetStatus is called without await; the handler copies the
    /// five status fields into the response contract.
    /// </summary>
    private static Results<Ok<SchedulerStatusResponse>, UnauthorizedHttpResult> GetStatus(
        AuthContext authContext,
        IScheduler scheduler)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        var status = scheduler.GetStatus();
        return TypedResults.Ok(new SchedulerStatusResponse
        {
            IsRunning = status.IsRunning,
            TotalTasks = status.TotalTasks,
            EnabledTasks = status.EnabledTasks,
            NextRunTime = status.NextRunTime,
            TotalExecutions = status.TotalExecutions
        });
    }

    /// <summary>
    /// Returns the scheduler's execution log copied entry by entry, in the order GetExecutionLog
    /// yields it, with no filtering or paging.
    /// </summary>
    private static Results<Ok<TaskExecutionLogResponse[]>, UnauthorizedHttpResult> GetExecutionLog(
        AuthContext authContext,
        IScheduler scheduler)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        var log = scheduler.GetExecutionLog();
        var response = log.Select(e => new TaskExecutionLogResponse
        {
            Id = e.Id,
            TaskId = e.TaskId,
            TaskName = e.TaskName,
            ActionType = e.ActionType,
            ExecutedAt = e.ExecutedAt,
            Success = e.Success,
            ErrorMessage = e.ErrorMessage,
            ExecutionNumber = e.ExecutionNumber
        }).ToArray();

        return TypedResults.Ok(response);
    }

    /// <summary>
    /// Maps an entity to its response shape. The enum values are sent as their ToString text, so
    /// clients read names such as "AirAlert" that the create and update parsers accept back.
    /// </summary>
    private static ScheduledTaskResponse ToResponse(ScheduledTask task) => new()
    {
        Id = task.Id,
        Name = task.Name,
        Description = task.Description,
        IsEnabled = task.IsEnabled,
        TriggerType = task.TriggerType.ToString(),
        TriggerConfig = task.TriggerConfig,
        ActionType = task.ActionType.ToString(),
        ActionParameters = task.ActionParameters,
        TargetId = task.TargetId,
        StartTime = task.StartTime,
        EndTime = task.EndTime,
        RepeatCount = task.RepeatCount,
        ExecutionCount = task.ExecutionCount,
        TimeZoneId = task.TimeZoneId,
        WeekdayMask = task.WeekdayMask,
        IntervalSeconds = task.IntervalSeconds,
        NextRunTime = task.NextRunTime,
        LastRunTime = task.LastRunTime,
        LastRunStatus = task.LastRunStatus
    };
}
