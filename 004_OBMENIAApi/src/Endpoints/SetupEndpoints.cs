/*
 * Maps the /api/setup route group that drives first-run setup: a status read, the first-run choice
 * between a demo and an empty workspace, the usage-data consent answer, and an on-demand demo
 * rebuild. Every handler checks authentication first. The three POST handlers also require admin
 * rights and then hand the work to FirstRunService. Exceptions from that service are caught,
 * logged and returned as 500 problem responses carrying the exception message.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Api.Endpoints;

public static class SetupEndpoints
{
    /// <summary>
    /// Extension method called on the app's route builder. Each route gets a name, a summary and
    /// its possible response types, which feed the API metadata.
    /// </summary>
    public static void MapSetupEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/setup")
            .WithTags("Setup");

        group.MapGet("status", GetStatus)
            .WithName("GetSetupStatus")
            .WithSummary("Whether the first-run setup choice has been made")
            .Produces<SetupStatusResponse>(200);

        group.MapPost("first-run", CompleteFirstRun)
            .WithName("CompleteFirstRun")
            .WithSummary("Complete first-run setup: create demo zones/players, or start empty")
            .Produces<DemoWorkspaceResult>(200)
            .Produces<Microsoft.AspNetCore.Mvc.ProblemDetails>(400)
            .Produces(403)
            .Produces<Microsoft.AspNetCore.Mvc.ProblemDetails>(500);

        group.MapPost("usage-consent", SetUsageConsent)
            .WithName("SetUsageConsent")
            .WithSummary("Record the user's answer to the anonymous-usage-data prompt")
            .Produces(204)
            .Produces(403)
            .Produces<Microsoft.AspNetCore.Mvc.ProblemDetails>(500);

        group.MapPost("demo", CreateDemo)
            .WithName("CreateDemoWorkspace")
            .WithSummary("Clear the current workspace and build a fresh demo workspace (mono zones on every output device, three radio players playing muted)")
            .Produces<DemoWorkspaceResult>(200)
            .Produces(403)
            .Produces<Microsoft.AspNetCore.Mvc.ProblemDetails>(500);
    }

    /// <summary>
    /// Returns the two setup flags straight from AppSettings. There is no admin check here, so any
    /// authenticated caller can read them. Nothing is awaited, so each result is wrapped with
    /// Task.FromResult.
    /// </summary>
    private static Task<Results<Ok<SetupStatusResponse>, UnauthorizedHttpResult>> GetStatus(
        AuthContext authContext,
        AppSettings settings)
    {
        if (authContext.RequireAuth()) return Task.FromResult<Results<Ok<SetupStatusResponse>, UnauthorizedHttpResult>>(TypedResults.Unauthorized());

        return Task.FromResult<Results<Ok<SetupStatusResponse>, UnauthorizedHttpResult>>(
            TypedResults.Ok(new SetupStatusResponse
            {
                FirstRunCompleted = settings.FirstRunCompleted,
                UsageDataConsent = settings.UsageDataConsent
            }));
    }

    internal static async Task<Results<Ok<DemoWorkspaceResult>, BadRequest<Microsoft.AspNetCore.Mvc.ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> CompleteFirstRun(
        FirstRunRequest request,
        AuthContext authContext,
        FirstRunService firstRunService,
        ILogger<Program> logger)
    {
        // Authentication is checked before admin rights, so an anonymous caller gets 401 rather
        // than 403.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        // Normalises the mode, so " Demo " becomes "demo". A null Mode stays null and fails the
        // check below, giving 400.
        var mode = request.Mode?.Trim().ToLowerInvariant();
        if (mode is not ("demo" or "empty"))
        {
            return TypedResults.BadRequest<Microsoft.AspNetCore.Mvc.ProblemDetails>(new()
            {
                Title = "Invalid mode",
                Detail = "Mode must be 'demo' or 'empty'.",
                Status = StatusCodes.Status400BadRequest
            });
        }

        try
        {
            // The pattern above lets only "demo" or "empty" through, so mode is non-null here and
            // the null-forgiving operator is sound.
            var response = await firstRunService.RunAsync(mode!);
            return TypedResults.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "First-run setup ({Mode}) failed", mode);
            // The exception message becomes the problem detail returned to the caller, while the
            // log entry keeps the full exception.
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "First-run setup failed");
        }
    }

    private static async Task<Results<NoContent, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> SetUsageConsent(
        UsageConsentRequest request,
        AuthContext authContext,
        AppSettings settings,
        FirstRunService firstRunService,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        try
        {
            // The consent value is written onto the injected settings object first, and
            // PersistSettingsAsync is then called to save it. NoContent is returned only if that
            // save does not throw.
            settings.UsageDataConsent = request.Consent;
            await firstRunService.PersistSettingsAsync();
            logger.LogInformation("Usage-data consent recorded: {Consent}", request.Consent);
            return TypedResults.NoContent();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Recording usage-data consent failed");
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Recording consent failed");
        }
    }

    internal static async Task<Results<Ok<DemoWorkspaceResult>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> CreateDemo(
        AuthContext authContext,
        FirstRunService firstRunService,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        try
        {
            // Unlike CompleteFirstRun, this takes no request body or mode. It always goes to the
            // service's fresh-demo path and returns that result as 200.
            var result = await firstRunService.CreateDemoFreshAsync();
            return TypedResults.Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Create demo workspace failed");
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Create demo workspace failed");
        }
    }
}
