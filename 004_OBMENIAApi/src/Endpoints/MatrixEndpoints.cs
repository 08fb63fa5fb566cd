/*
 * Maps the /api/matrix group, which returns the player-to-zone routing matrix and lets callers add
 * or remove one player-zone link at a time. Every handler first asks AuthContext whether to reject
 * with 401, then applies its access checks. Reads go through IMatrixRouter, while route and
 * unroute go through IPlayerManager.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Matrix routing endpoints.
/// </summary>
public static class MatrixEndpoints
{
    /// <summary>
    /// Extension on the app's route builder; the three routes exist only after this has been called
    /// during startup.
    /// </summary>
    public static void MapMatrixEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/matrix")
            .WithTags("Matrix");

        // GET /api/matrix - Get routing matrix
        group.MapGet("", GetMatrix)
            .WithName("GetMatrix")
            .WithSummary("Get the complete routing matrix")
            .Produces<Dictionary<string, string[]>>();

        // POST /api/matrix/route - Route a player to a zone
        group.MapPost("route", RoutePlayerToZone)
            .WithName("RoutePlayerToZone")
            .WithSummary("Route a player to a zone")
            .Produces(204)
            .Produces(400)
            .Produces(403);

        // POST /api/matrix/unroute - Unroute a player from a zone
        group.MapPost("unroute", UnroutePlayerFromZone)
            .WithName("UnroutePlayerFromZone")
            .WithSummary("Unroute a player from a zone")
            .Produces(204)
            .Produces(400)
            .Produces(403);
    }

    private static async Task<Results<Ok<Dictionary<string, string[]>>, UnauthorizedHttpResult>> GetMatrix(
        AuthContext authContext,
        IMatrixRouter matrixRouter)
    {
        // A true result from RequireAuth rejects the caller with 401 before the router is queried.
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        var matrix = await matrixRouter.GetMatrixAsync();

        // Filter results by player/zone restrictions
        var result = new Dictionary<string, string[]>();
        // A player the caller cannot access is left out entirely. An accessible player whose zones
        // are all filtered away still appears, with an empty array. For example, a player with
        // zones A and B, where only B is allowed, maps to [B].
        foreach (var (playerId, zoneIds) in matrix)
        {
            if (authContext.CanAccessPlayer(playerId))
            {
                var accessibleZones = zoneIds.Where(z => authContext.CanAccessZone(z));
                // Keys and zone entries are converted with ToString, so the JSON object is keyed
                // by string.
                result[playerId.ToString()] = accessibleZones.Select(z => z.ToString()).ToArray();
            }
        }

        return TypedResults.Ok(result);
    }

    private static async Task<Results<NoContent, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> RoutePlayerToZone(
        RouteRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        // Checks run in order: 401, then 400 for an empty player ID, 400 for an empty zone ID,
        // then 403. An unauthenticated request with empty IDs therefore gets 401, not 400.
        if (request.PlayerId == Guid.Empty)
        {
            return TypedResults.BadRequest("Invalid player ID");
        }

        if (request.ZoneId == Guid.Empty)
        {
            return TypedResults.BadRequest("Invalid zone ID");
        }

        if (!authContext.CanRoute(request.PlayerId, request.ZoneId))
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }

        try
        {
            // Passes a one-element collection holding just this zone. An InvalidOperationException
            // from the manager becomes a 400 carrying its message; any other exception propagates.
            await playerManager.AttachToZonesAsync(request.PlayerId, [request.ZoneId]);
            return TypedResults.NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }
    }

    private static async Task<Results<NoContent, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> UnroutePlayerFromZone(
        RouteRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        // Same validation order as routing, so both endpoints answer identical bad input with
        // identical status codes.
        if (request.PlayerId == Guid.Empty)
        {
            return TypedResults.BadRequest("Invalid player ID");
        }

        if (request.ZoneId == Guid.Empty)
        {
            return TypedResults.BadRequest("Invalid zone ID");
        }

        if (!authContext.CanRoute(request.PlayerId, request.ZoneId))
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }

        try
        {
            // Mirrors the attach call with only this zone; InvalidOperationException again maps to
            // 400.
            await playerManager.DetachFromZonesAsync(request.PlayerId, [request.ZoneId]);
            return TypedResults.NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }
    }
}
