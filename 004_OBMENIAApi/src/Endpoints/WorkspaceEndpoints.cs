/*
 * Exposes the workspace HTTP API under /api/workspace and hands every request to
 * IWorkspaceManager, which holds the current workspace that all handlers read and change. Each
 * handler first checks AuthContext. Operations that replace or write the workspace file (new,
 * save, load, check-mismatch) also require an admin, while window, layout, UI-state and dirty-flag
 * updates need only authentication. Save and load both finish by re-reading GetInfoAsync, so the
 * response shows the manager's state after the operation. Check-mismatch loads a file without
 * restoring it and compares its device zones against the audio devices the engine reports.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Endpoints for workspace operations (save, load, new).
/// </summary>
public static class WorkspaceEndpoints
{
    /// <summary>
    /// Registers every route on the given builder. The Produces calls only describe responses for
    /// API metadata. The status codes actually sent come from the typed results each handler
    /// returns.
    /// </summary>
    public static void MapWorkspaceEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes in this group are relative to the prefix, so the empty path on the GET below maps
        // to /api/workspace itself.
        var group = app.MapGroup("/api/workspace")
            .WithTags("Workspace");

        group.MapGet("", GetWorkspaceInfo)
            .WithName("GetWorkspaceInfo")
            .WithSummary("Get current workspace metadata")
            .Produces<WorkspaceResponse>();

        // Creating a new workspace replaces the manager's current one, which is why this route
        // declares 403 for non-admin callers.
        group.MapPost("new", NewWorkspace)
            .WithName("NewWorkspace")
            .WithSummary("Create a new empty workspace")
            .Produces<WorkspaceResponse>()
            .Produces(403);

        group.MapPost("save", SaveWorkspace)
            .WithName("SaveWorkspace")
            .WithSummary("Save workspace to a file")
            .Produces<WorkspaceResponse>()
            .Produces<ProblemDetails>(400)
            .Produces(403);

        // Load declares 404 separately from 400: a missing file yields 404, while an empty path or
        // a failure during load or restore yields 400.
        group.MapPost("load", LoadWorkspace)
            .WithName("LoadWorkspace")
            .WithSummary("Load workspace from a file")
            .Produces<WorkspaceResponse>()
            .Produces<ProblemDetails>(400)
            .Produces(403)
            .Produces<ProblemDetails>(404);

        // This is a POST because the file path travels in the JSON body. The handler never calls
        // RestoreAsync, so the current workspace is left as it was.
        group.MapPost("check-mismatch", CheckDeviceMismatch)
            .WithName("CheckDeviceMismatch")
            .WithSummary("Check for device mismatches before loading")
            .Produces<DeviceMismatchResponse>()
            .Produces<ProblemDetails>(400)
            .Produces(403)
            .Produces<ProblemDetails>(404);

        // The three PUT state routes below check only authentication, not admin rights. They
        // change the in-memory workspace, which a later save writes out.
        group.MapPut("window-state", UpdateWindowState)
            .WithName("UpdateWindowState")
            .WithSummary("Update window position and size")
            .Produces<Ok>(200);

        group.MapPut("layout-state", UpdateLayoutState)
            .WithName("UpdateLayoutState")
            .WithSummary("Update FlexLayout state")
            .Produces<Ok>(200);

        group.MapPut("ui-state", UpdateUiState)
            .WithName("UpdateUiState")
            .WithSummary("Update UI state")
            .Produces<Ok>(200);

        group.MapPost("mark-dirty", MarkDirty)
            .WithName("MarkWorkspaceDirty")
            .WithSummary("Mark workspace as having unsaved changes")
            .Produces<Ok>(200);

        // This is a POST rather than a GET because the manager's consume call is meant to clear
        // the stored mismatch as it returns it.
        group.MapPost("consume-mismatch", ConsumeMismatch)
            .WithName("ConsumeRestoreMismatch")
            .WithSummary("Get and clear the last-restore device mismatch (reported once per restore)")
            .Produces<RestoreMismatchDto>(200)
            .Produces(401);

        // GET and PUT share the "assignments" path and are told apart only by HTTP verb.
        group.MapGet("assignments", GetAssignments)
            .WithName("GetAssignments")
            .WithSummary("Get user-to-resource assignments for current workspace (admin only)")
            .Produces<AssignmentDto[]>()
            .Produces(401)
            .Produces(403);

        group.MapPut("assignments", UpdateAssignments)
            .WithName("UpdateAssignments")
            .WithSummary("Update user-to-resource assignments (admin only)")
            .Produces<AssignmentDto[]>()
            .Produces(401)
            .Produces(403);
    }

    private static async Task<Results<Ok<WorkspaceResponse>, UnauthorizedHttpResult>> GetWorkspaceInfo(
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        // A true result from RequireAuth means the caller must be rejected, so the handler returns
        // 401 and never reaches the manager.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        var info = await workspaceManager.GetInfoAsync();
        var response = MapToResponse(info);
        return TypedResults.Ok(response);
    }

    private static async Task<Results<Ok<RestoreMismatchDto>, UnauthorizedHttpResult>> ConsumeMismatch(
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        // When the manager holds no mismatch, MapMismatch turns the null into null, so the 200
        // response carries a null body.
        var mismatch = await workspaceManager.ConsumeRestoreMismatchAsync();
        return TypedResults.Ok(MapMismatch(mismatch));
    }

    private static async Task<Results<Ok<WorkspaceResponse>, UnauthorizedHttpResult, StatusCodeHttpResult>> NewWorkspace(
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        // Authentication is checked before admin rights, so an anonymous caller gets 401 rather
        // than 403.
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        await workspaceManager.NewAsync();
        // Info is read after NewAsync so the response describes the fresh empty workspace, not the
        // one it replaced.
        var info = await workspaceManager.GetInfoAsync();
        return TypedResults.Ok(MapToResponse(info));
    }

    private static async Task<Results<Ok<WorkspaceResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> SaveWorkspace(
        [FromBody] SaveWorkspaceRequest request,
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        // A null, empty or whitespace path falls back to the path the current workspace was last
        // loaded from or saved to.
        string? filePath = request.FilePath;

        // If no file path provided, use current workspace path
        // This happens on app close - we want to save to the existing file, not prompt
        if (string.IsNullOrWhiteSpace(filePath))
        {
            var currentInfo = await workspaceManager.GetInfoAsync();
            // Only a non-empty current path is usable. A never-saved workspace with no path in the
            // request ends in a 400 before any state is touched.
            if (!string.IsNullOrEmpty(currentInfo.FilePath))
            {
                filePath = currentInfo.FilePath;
            }
            else
            {
                // No path provided and no current path - this should not happen
                // if user cancelled the dialog, the extension shouldn't call save
                return TypedResults.BadRequest("File path is required and no current workspace path is set");
            }
        }

        // The state updates and the save share one try block, so any exception from them becomes a
        // 400 carrying its message. State calls that finished before a failing SaveAsync are not
        // undone here.
        try
        {
            // Update window state if provided
            if (request.WindowState != null)
            {
                // The window DTO is copied field by field into the domain WindowState. Adding a
                // window field means updating this copy, UpdateWindowState and MapToResponse.
                var windowState = new WindowState
                {
                    X = request.WindowState.X,
                    Y = request.WindowState.Y,
                    Width = request.WindowState.Width,
                    Height = request.WindowState.Height,
                    IsMaximized = request.WindowState.IsMaximized
                };
                await workspaceManager.SetWindowStateAsync(windowState);
            }

            // Update layout state if provided
            if (request.LayoutState != null)
            {
                // Layout state is passed to the manager as received, without any conversion.
                await workspaceManager.SetLayoutStateAsync(request.LayoutState);
            }

            // Update UI state if provided
            if (request.UiState != null)
            {
                // This field-by-field copy of UI state is repeated in UpdateUiState and, in
                // reverse, in MapToResponse. A new UI field must be added in all three places, or
                // it will be dropped silently.
                var uiState = new UiState
                {
                    ActiveActivityView = request.UiState.ActiveActivityView,
                    SelectedZoneId = request.UiState.SelectedZoneId,
                    DeviceSidePanelView = request.UiState.DeviceSidePanelView,
                    SelectedDeviceId = request.UiState.SelectedDeviceId,
                    PlayerTypeFilter = request.UiState.PlayerTypeFilter,
                    ZoneFilter = request.UiState.ZoneFilter,
                    DeviceTypeFilter = request.UiState.DeviceTypeFilter,
                    MatrixPlayerTypeFilter = request.UiState.MatrixPlayerTypeFilter,
                    MatrixZoneFilter = request.UiState.MatrixZoneFilter,
                    StreamHistory = request.UiState.StreamHistory,
                    PlayersDisplayOrder = request.UiState.PlayersDisplayOrder,
                    ZonesDisplayOrder = request.UiState.ZonesDisplayOrder,
                    PlayerSortMode = request.UiState.PlayerSortMode,
                    ZoneSortMode = request.UiState.ZoneSortMode,
                    DevicesDisplayOrder = request.UiState.DevicesDisplayOrder,
                    InputDevicesDisplayOrder = request.UiState.InputDevicesDisplayOrder,
                    DeviceSortMode = request.UiState.DeviceSortMode,
                    EqSectionCollapsed = request.UiState.EqSectionCollapsed,
                    CompressorSectionCollapsed = request.UiState.CompressorSectionCollapsed,
                    SourcesSectionCollapsed = request.UiState.SourcesSectionCollapsed,
                    PlayerDetailTabs = request.UiState.PlayerDetailTabs
                };
                await workspaceManager.SetUiStateAsync(uiState);
            }

            // Save to file
            await workspaceManager.SaveAsync(filePath);

            // Info is re-read after SaveAsync so the response reports the path actually written to
            // and the manager's dirty state after saving.
            var info = await workspaceManager.GetInfoAsync();
            return TypedResults.Ok(MapToResponse(info));
        }
        catch (Exception ex)
        {
            return TypedResults.BadRequest($"Failed to save workspace: {ex.Message}");
        }
    }

    /// <summary>
    /// Load workspace from a file.
    /// </summary>
    private static async Task<Results<Ok<WorkspaceResponse>, BadRequest<string>, NotFound<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> LoadWorkspace(
        [FromBody] LoadWorkspaceRequest request,
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        // Whitespace-only paths are rejected here, before any filesystem access.
        if (string.IsNullOrWhiteSpace(request.FilePath))
        {
            return TypedResults.BadRequest("File path is required");
        }

        // The check runs on the server's filesystem. File.Exists returns false for inaccessible or
        // invalid paths as well as missing ones, so those also yield 404. A file that disappears
        // after this check fails inside the try and yields 400.
        if (!File.Exists(request.FilePath))
        {
            return TypedResults.NotFound($"Workspace file not found: {request.FilePath}");
        }

        try
        {
            // Loading and restoring are two separate steps. LoadAsync produces a workspace object,
            // and only RestoreAsync applies it as the current one, which is why
            // CheckDeviceMismatch can call LoadAsync alone.
            var workspace = await workspaceManager.LoadAsync(request.FilePath);
            await workspaceManager.RestoreAsync(workspace);

            // Info is read after the restore, so the response describes the newly loaded
            // workspace, including any mismatch the manager recorded.
            var info = await workspaceManager.GetInfoAsync();
            var response = MapToResponse(info);

            return TypedResults.Ok(response);
        }
        catch (Exception ex)
        {
            // Read, parse and restore failures all become a 400 that includes the exception
            // message.
            return TypedResults.BadRequest($"Failed to load workspace: {ex.Message}");
        }
    }

    /// <summary>
    /// Check for device mismatches before loading a workspace.
    /// </summary>
    internal static async Task<Results<Ok<DeviceMismatchResponse>, BadRequest<string>, NotFound<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> CheckDeviceMismatch(
        [FromBody] LoadWorkspaceRequest request,
        AuthContext authContext,
        IWorkspaceManager workspaceManager,
        IAudioEngine audioEngine)
    {
        // The auth and path checks here are the same as in LoadWorkspace, so both routes reject
        // the same inputs with the same codes.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        if (string.IsNullOrWhiteSpace(request.FilePath))
        {
            return TypedResults.BadRequest("File path is required");
        }

        if (!File.Exists(request.FilePath))
        {
            return TypedResults.NotFound($"Workspace file not found: {request.FilePath}");
        }

        try
        {
            // Load workspace without restoring
            var workspace = await workspaceManager.LoadAsync(request.FilePath);

            // Check for mismatches (missing audio devices referenced by zones)
            var mismatch = await workspaceManager.CheckDeviceMismatchAsync(workspace);

            // Build the missing-device list: device playback zones whose
            // device is absent, grouped by device, each with a replacement
            // suggestion.
            var presentDevices = await audioEngine.GetDevicesAsync();
            // Device names are compared with ordinal, case-sensitive matching. A zone keyed
            // "Speakers" therefore counts as missing if the engine reports "speakers".
            var presentNames = presentDevices
                .Select(d => d.Name)
                .ToHashSet(StringComparer.Ordinal);

            // Null ZoneDefinitions is treated as an empty list. Only Device-kind zones with a
            // non-empty DeviceKey that is absent from the engine's names are kept, and they are
            // grouped by key. For example, zones A and B on missing "USB-X" plus zone C on a
            // present device produce one entry, "USB-X" with ZoneNames [A, B].
            var missingDevices = (workspace.ZoneDefinitions ?? new List<ZoneDefinition>())
                .Where(z => z.Kind == OBMENIA.Core.Domain.Enums.ZoneKind.Device
                         && !string.IsNullOrEmpty(z.DeviceKey)
                         && !presentNames.Contains(z.DeviceKey))
                .GroupBy(z => z.DeviceKey, StringComparer.Ordinal)
                .Select(g =>
                {
                    // One suggestion is computed per missing device, not per zone. A null
                    // suggestion leaves both suggestion fields null.
                    var suggestion = DeviceReplacementSuggester.Suggest(g.Key, presentDevices);
                    return new MissingDeviceDto
                    {
                        Name = g.Key,
                        ZoneNames = g.Select(z => z.Name).ToList(),
                        SuggestedDeviceId = suggestion?.Id,
                        SuggestedDeviceName = suggestion?.Name
                    };
                })
                .ToList();

            // Two independent checks feed HasMismatch: the manager's own result and the locally
            // built missing-device list. Either one alone makes it true.
            var response = new DeviceMismatchResponse
            {
                HasMismatch = mismatch.HasMismatch || missingDevices.Count > 0,
                MissingDevices = missingDevices,
                MissingZones = mismatch.MissingZones.Select(z => new MissingZoneDto
                {
                    Id = z.Id,
                    Name = z.Name,
                    DeviceName = z.DeviceKey
                }).ToList(),
                MissingInputDevices = mismatch.MissingInputDevices.Select(d => new MissingInputDeviceDto
                {
                    Name = d.Name,
                    DeviceType = d.DeviceType.ToString(),
                    IsLoopback = d.IsLoopback
                }).ToList()
            };

            return TypedResults.Ok(response);
        }
        catch (Exception ex)
        {
            // Any failure while loading or inspecting becomes a 400 with the exception message,
            // and the current workspace is unchanged.
            return TypedResults.BadRequest($"Failed to check workspace: {ex.Message}");
        }
    }

    /// <summary>
    /// Update window state.
    /// </summary>
    private static async Task<Results<Ok, UnauthorizedHttpResult>> UpdateWindowState(
        [FromBody] UpdateWindowStateRequest request,
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        // Any authenticated user can change the window state. No admin check applies here.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        // The whole window state is replaced from the request. Every field is taken from the
        // request body, with no merge against earlier values.
        var windowState = new WindowState
        {
            X = request.X,
            Y = request.Y,
            Width = request.Width,
            Height = request.Height,
            IsMaximized = request.IsMaximized
        };
        await workspaceManager.SetWindowStateAsync(windowState);

        return TypedResults.Ok();
    }

    /// <summary>
    /// Update layout state.
    /// </summary>
    private static async Task<Results<Ok, UnauthorizedHttpResult>> UpdateLayoutState(
        [FromBody] UpdateLayoutStateRequest request,
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        // Setting to null is passed through unchanged.
        await workspaceManager.SetLayoutStateAsync(request.LayoutState);

        return TypedResults.Ok();
    }

    /// <summary>
    /// Update UI state.
    /// </summary>
    private static async Task<Results<Ok, UnauthorizedHttpResult>> UpdateUiState(
        [FromBody] UpdateUiStateRequest request,
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        // The UiState object is built from the request alone, with no merge against the current UI
        // state in this handler. Fields the client leaves out arrive as whatever default the
        // request DTO carries.
        var uiState = new UiState
        {
            ActiveActivityView = request.ActiveActivityView,
            SelectedZoneId = request.SelectedZoneId,
            DeviceSidePanelView = request.DeviceSidePanelView,
            SelectedDeviceId = request.SelectedDeviceId,
            PlayerTypeFilter = request.PlayerTypeFilter,
            ZoneFilter = request.ZoneFilter,
            DeviceTypeFilter = request.DeviceTypeFilter,
            MatrixPlayerTypeFilter = request.MatrixPlayerTypeFilter,
            MatrixZoneFilter = request.MatrixZoneFilter,
            StreamHistory = request.StreamHistory,
            PlayersDisplayOrder = request.PlayersDisplayOrder,
            ZonesDisplayOrder = request.ZonesDisplayOrder,
            PlayerSortMode = request.PlayerSortMode,
            ZoneSortMode = request.ZoneSortMode,
            DevicesDisplayOrder = request.DevicesDisplayOrder,
            InputDevicesDisplayOrder = request.InputDevicesDisplayOrder,
            DeviceSortMode = request.DeviceSortMode,
            EqSectionCollapsed = request.EqSectionCollapsed,
            CompressorSectionCollapsed = request.CompressorSectionCollapsed,
            SourcesSectionCollapsed = request.SourcesSectionCollapsed,
            PlayerDetailTabs = request.PlayerDetailTabs
        };
        await workspaceManager.SetUiStateAsync(uiState);

        return TypedResults.Ok();
    }

    /// <summary>
    /// Mark workspace as having unsaved changes.
    /// </summary>
    private static async Task<Results<Ok, UnauthorizedHttpResult>> MarkDirty(
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        // Only the manager's dirty flag changes. Nothing is written to disk.
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.Ok();
    }

    /// <summary>
    /// Get user-to-resource assignments for the current workspace (admin only).
    /// </summary>
    private static async Task<Results<Ok<AssignmentDto[]>, UnauthorizedHttpResult, StatusCodeHttpResult>> GetAssignments(
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        // Unlike RequireAuth, this check returns 401 only when authentication is enabled and the
        // caller is not authenticated. The admin test below still applies even when authentication
        // is disabled, so IsAdmin alone then decides.
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();
        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(403);

        var workspace = await workspaceManager.GetCurrentAsync();
        // ToList creates new lists, so the returned DTOs do not share list instances with the
        // workspace's assignments.
        var assignments = workspace.Assignments.Select(a => new AssignmentDto
        {
            Username = a.Username,
            AssignedPlayerIds = a.AssignedPlayerIds.ToList(),
            AssignedZoneIds = a.AssignedZoneIds.ToList()
        }).ToArray();

        return TypedResults.Ok(assignments);
    }

    /// <summary>
    /// Update all user-to-resource assignments (admin only).
    /// </summary>
    private static async Task<Results<Ok<AssignmentDto[]>, UnauthorizedHttpResult, StatusCodeHttpResult>> UpdateAssignments(
        [FromBody] UpdateAssignmentsRequest request,
        AuthContext authContext,
        IWorkspaceManager workspaceManager)
    {
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();
        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(403);

        // The request is turned into a complete new list, and the manager receives all of it at
        // once. Users missing from the request get no entry in that list.
        var assignments = request.Assignments.Select(a => new WorkspaceAssignment
        {
            Username = a.Username,
            AssignedPlayerIds = a.AssignedPlayerIds.ToList(),
            AssignedZoneIds = a.AssignedZoneIds.ToList()
        }).ToList();

        await workspaceManager.SetAssignmentsAsync(assignments);

        // The response is built from the list just passed to the manager, not re-read from it, so
        // it echoes the accepted request in domain form.
        var result = assignments.Select(a => new AssignmentDto
        {
            Username = a.Username,
            AssignedPlayerIds = a.AssignedPlayerIds.ToList(),
            AssignedZoneIds = a.AssignedZoneIds.ToList()
        }).ToArray();

        return TypedResults.Ok(result);
    }

    /// <summary>
    /// Map WorkspaceInfo to WorkspaceResponse.
    /// </summary>
    private static WorkspaceResponse MapToResponse(Core.Abstractions.WorkspaceInfo info)
    {
        // Null window or UI state stays null in the response instead of becoming an empty object.
        // UI state is sent back in the same UpdateUiStateRequest shape that clients send in.
        return new WorkspaceResponse
        {
            Name = info.Name,
            FilePath = info.FilePath,
            IsDirty = info.IsDirty,
            LastSaved = info.LastSaved,
            WindowState = info.WindowState != null ? new WindowStateDto
            {
                X = info.WindowState.X,
                Y = info.WindowState.Y,
                Width = info.WindowState.Width,
                Height = info.WindowState.Height,
                IsMaximized = info.WindowState.IsMaximized
            } : null,
            LayoutState = info.LayoutState,
            UiState = info.UiState != null ? new UpdateUiStateRequest
            {
                ActiveActivityView = info.UiState.ActiveActivityView,
                SelectedZoneId = info.UiState.SelectedZoneId,
                DeviceSidePanelView = info.UiState.DeviceSidePanelView,
                SelectedDeviceId = info.UiState.SelectedDeviceId,
                PlayerTypeFilter = info.UiState.PlayerTypeFilter,
                ZoneFilter = info.UiState.ZoneFilter,
                DeviceTypeFilter = info.UiState.DeviceTypeFilter,
                MatrixPlayerTypeFilter = info.UiState.MatrixPlayerTypeFilter,
                MatrixZoneFilter = info.UiState.MatrixZoneFilter,
                StreamHistory = info.UiState.StreamHistory,
                PlayersDisplayOrder = info.UiState.PlayersDisplayOrder,
                ZonesDisplayOrder = info.UiState.ZonesDisplayOrder,
                PlayerSortMode = info.UiState.PlayerSortMode,
                ZoneSortMode = info.UiState.ZoneSortMode,
                DevicesDisplayOrder = info.UiState.DevicesDisplayOrder,
                InputDevicesDisplayOrder = info.UiState.InputDevicesDisplayOrder,
                DeviceSortMode = info.UiState.DeviceSortMode,
                EqSectionCollapsed = info.UiState.EqSectionCollapsed,
                CompressorSectionCollapsed = info.UiState.CompressorSectionCollapsed,
                SourcesSectionCollapsed = info.UiState.SourcesSectionCollapsed,
                PlayerDetailTabs = info.UiState.PlayerDetailTabs
            } : null,
            LastRestoreMismatch = MapMismatch(info.LastRestoreMismatch)
        };
    }

    /// <summary>
    /// A null mismatch maps to null. Otherwise both lists are copied into restore-specific DTOs,
    /// which carry player names, unlike the DTOs that CheckDeviceMismatch builds.
    /// </summary>
    private static RestoreMismatchDto? MapMismatch(RestoreMismatchInfo? mismatch)
    {
        if (mismatch is null)
        {
            return null;
        }

        return new RestoreMismatchDto
        {
            MissingZones = mismatch.MissingZones.Select(z => new RestoreMissingZoneDto
            {
                ZoneName = z.ZoneName,
                DeviceName = z.DeviceName,
                PlayerName = z.PlayerName
            }).ToList(),
            MissingInputDevices = mismatch.MissingInputDevices.Select(d => new RestoreMissingInputDeviceDto
            {
                DeviceName = d.DeviceName,
                DeviceType = d.DeviceType,
                IsLoopback = d.IsLoopback
            }).ToList()
        };
    }
}
