/*
 * Maps two HTTP endpoints under /api/mcp that tell an admin how an AI client can reach this
 * server's MCP endpoint. Both handlers check authentication before role, then load the AI user
 * account and pass it to a shared builder. The builder assembles the status from license state,
 * settings, the live session count and a bridge-file check in the application directory. The
 * connect endpoint also creates the AI account if it is absent and runs the connection publisher
 * before building, so its reply shows the account it just ensured.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Mcp;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Endpoints;

public static class McpEndpoints
{
    private const string BridgeExeName = "obmenia-mcp.exe";
    private const string ExtensionFileName = "OBMENIA.mcpb";

    public static void MapMcpEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/mcp").WithTags("MCP");

        group.MapGet("/status", GetStatus)
            .WithName("GetMcpStatus")
            .WithSummary("MCP server status and connection details for AI clients")
            .Produces<McpStatusResponse>()
            .Produces(401)
            .Produces(403);

        group.MapPost("/connect", ConnectMcp)
            .WithName("ConnectMcp")
            .WithSummary("Create the AI account if needed, publish the connection file, and return the MCP status")
            .Produces<McpStatusResponse>()
            .Produces(401)
            .Produces(403);
    }

    internal static async Task<Results<Ok<McpStatusResponse>, UnauthorizedHttpResult, StatusCodeHttpResult>> GetStatus(
        HttpContext httpContext,
        AuthContext authContext,
        McpSessionTracker sessionTracker,
        AppSettings appSettings,
        LicenseManager licenseManager,
        IUserManager users,
        CancellationToken ct)
    {
        // A true result rejects the caller. This check runs before the admin check, so an
        // unauthenticated request gets 401 rather than 403.
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }

        // This only reads the account and never creates one. When it is missing, the response
        // carries a null AiAccount.
        var aiAccount = await users.GetAiAccountAsync(ct);

        return TypedResults.Ok(BuildStatus(httpContext, authContext, sessionTracker, appSettings, licenseManager, aiAccount));
    }

    internal static async Task<Results<Ok<McpStatusResponse>, UnauthorizedHttpResult, StatusCodeHttpResult>> ConnectMcp(
        HttpContext httpContext,
        AuthContext authContext,
        McpSessionTracker sessionTracker,
        AppSettings appSettings,
        LicenseManager licenseManager,
        IUserManager users,
        McpConnectionPublisher publisher,
        CancellationToken ct)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }

        // The account is fetched or created first, then the publisher runs. The status is built
        // after both, so it reflects the account returned here.
        var aiAccount = await users.GetOrCreateAiAccountAsync(ct);
        await publisher.PublishAsync(ct);

        return TypedResults.Ok(BuildStatus(httpContext, authContext, sessionTracker, appSettings, licenseManager, aiAccount));
    }

    private static McpStatusResponse BuildStatus(HttpContext httpContext, AuthContext authContext, McpSessionTracker sessionTracker, AppSettings appSettings, LicenseManager licenseManager, User? aiAccount)
    {
        // The directory check runs on every status build, so files added or removed at runtime
        // show up on the next call.
        var (bridgeAvailable, bridgePath) = FindBridge(AppContext.BaseDirectory);

        // CurrentRole is null when auth is off. The AI account entry includes its API key, so
        // admin callers receive that key in the response.
        return new McpStatusResponse
        {
            Licensed = LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.Mcp),
            Url = BuildMcpUrl(httpContext),
            ActiveSessions = sessionTracker.ActiveSessions.Count,
            AuthEnabled = appSettings.AuthEnabled,
            ExposedToLocalNetwork = appSettings.ExposeToLocalNetwork,
            CurrentRole = authContext.AuthEnabled ? authContext.Role.ToString() : null,
            AiAccount = aiAccount is null ? null : new McpAiAccountDto
            {
                Id = aiAccount.Id,
                Username = aiAccount.Username,
                Role = aiAccount.Role.ToString(),
                IsEnabled = aiAccount.IsEnabled,
                ApiKey = aiAccount.ApiKey,
            },
            BridgeAvailable = bridgeAvailable,
            BridgePath = bridgePath,
        };
    }

    internal static (bool Available, string? Path) FindBridge(string baseDir)
    {
        var candidate = Path.Combine(baseDir, BridgeExeName);
        var extension = Path.Combine(baseDir, ExtensionFileName);

        // Both the bridge executable and the extension package must exist. If either is missing
        // the result is (false, null), so no path is reported.
        return File.Exists(candidate) && File.Exists(extension)
            ? (true, candidate)
            : (false, null);
    }

    private static string BuildMcpUrl(HttpContext httpContext)
    {
        var request = httpContext.Request;

        var host = request.Host.Host;
        if (host is "127.0.0.1" or "::1" or "[::1]" or "0.0.0.0")
        {
            host = "localhost";
        }

        var port = request.Host.Port;
        // The port is left out when the request host had none, so the URL relies on the scheme's
        // default port.
        var hostPort = port is null ? host : $"{host}:{port.Value}";

        return $"{request.Scheme}://{hostPort}/mcp";
    }
}
