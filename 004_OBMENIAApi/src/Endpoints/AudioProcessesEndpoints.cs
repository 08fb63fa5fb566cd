/*
 * Serves GET /api/audio/processes, which lists the processes a ProcessLoopback player can capture
 * from. The handler checks authentication, then admin rights, then the ProcessLoopback license
 * feature, then capture support. Only after all four pass does it enumerate processes and copy
 * each one into a ProcessInfoDto.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Endpoints;

public static class AudioProcessesEndpoints
{
    public static void MapAudioProcessesEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/audio/processes").WithTags("Audio Processes");

        group.MapGet("", GetAudioProcesses)
            .WithName("GetAudioProcesses")
            .WithSummary("List processes targetable by ProcessLoopback players")
            .Produces<ProcessInfoDto[]>(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status401Unauthorized)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status501NotImplemented);
    }

    private static Results<Ok<ProcessInfoDto[]>, UnauthorizedHttpResult, StatusCodeHttpResult> GetAudioProcesses(
        AuthContext authContext,
        IProcessLoopbackCapture capture,
        LicenseManager licenseManager)
    {
        // A true result from RequireAuth means the request is rejected, so it returns 401 before
        // any admin or license check runs.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // A missing license also yields 403, so by status code alone a client cannot tell it apart
        // from a non-admin caller.
        if (!licenseManager.IsEnabled(LicenseFeature.ProcessLoopback))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // 501 marks a host where loopback capture is unavailable, and EnumerateProcesses is never
        // called in that case.
        if (!capture.IsSupported)
            return TypedResults.StatusCode(StatusCodes.Status501NotImplemented);

        var processes = capture.EnumerateProcesses();
        var dtos = processes.Select(p => new ProcessInfoDto
        {
            ExeName = p.ExeName,
            Pid = p.Pid,
            HasAudioSession = p.HasAudioSession,
            DisplayName = p.DisplayName,
            WindowTitle = p.WindowTitle
        }).ToArray();

        return TypedResults.Ok(dtos);
    }
}
