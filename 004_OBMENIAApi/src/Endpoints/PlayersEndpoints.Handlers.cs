using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Transport, level, load and routing handlers mapped in PlayersEndpoints.cs. Each checks the caller's
/// right to control the player before looking it up, like PlayPlayer.
/// </summary>
public static partial class PlayersEndpoints
{
    private static Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> PausePlayer(
        Guid id, AuthContext authContext, IPlayerManager playerManager) =>
        RunOnPlayerAsync(id, authContext, playerManager, () => playerManager.PauseAsync(id));

    private static Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> StopPlayer(
        Guid id, AuthContext authContext, IPlayerManager playerManager) =>
        RunOnPlayerAsync(id, authContext, playerManager, () => playerManager.StopAsync(id));

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> RunOnPlayerAsync(
        Guid id, AuthContext authContext, IPlayerManager playerManager, Func<Task> action)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (!authContext.CanControlPlayer(id))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        if (await playerManager.GetByIdAsync(id) is null)
            return TypedResults.NotFound();

        await action();
        return TypedResults.NoContent();
    }

    /// <summary>Volume as a fader position (0..1) or in decibels (clamped to -40..0), not both, as for zones.</summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlayerVolume(
        Guid id,
        SetVolumeRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (!authContext.CanControlPlayer(id))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
            return TypedResults.NotFound();

        if (!ZonesEndpoints.TryResolveVolume((float?)request.Volume, request.VolumeDb, out var level, out var error))
            return TypedResults.BadRequest(error);

        player.Volume = level;
        await playerManager.UpdateAsync(player);
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlayerMute(
        Guid id,
        SetMuteRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (!authContext.CanControlPlayer(id))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
            return TypedResults.NotFound();

        player.IsMuted = request.IsMuted;
        await playerManager.UpdateAsync(player);
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> LoadAudio(
        Guid id,
        LoadAudioRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (!authContext.CanControlPlayer(id))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        if (await playerManager.GetByIdAsync(id) is null)
            return TypedResults.NotFound();
        if (string.IsNullOrWhiteSpace(request.PathOrUrl))
            return TypedResults.BadRequest("A file path or stream URL is required");
        // Loading a source lives on the concrete manager, as for the stream-health reload.
        if (playerManager is not PlayerManager manager)
            return TypedResults.BadRequest("This player manager cannot load sources");

        try
        {
            await manager.LoadAsync(id, request.PathOrUrl.Trim());
            return TypedResults.NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }
    }

    private static Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> AttachZones(
        Guid id, AttachZonesRequest request, AuthContext authContext, IPlayerManager playerManager) =>
        RouteZonesAsync(id, request.ZoneIds, authContext, playerManager, playerManager.AttachToZonesAsync);

    private static Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> DetachZones(
        Guid id, DetachZonesRequest request, AuthContext authContext, IPlayerManager playerManager) =>
        RouteZonesAsync(id, request.ZoneIds, authContext, playerManager, playerManager.DetachFromZonesAsync);

    /// <summary>Routing needs the right to route this player to every zone named, as on the matrix routes.</summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> RouteZonesAsync(
        Guid id,
        Guid[] zoneIds,
        AuthContext authContext,
        IPlayerManager playerManager,
        Func<Guid, IEnumerable<Guid>, CancellationToken, Task> route)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (zoneIds.Length == 0 || zoneIds.Contains(Guid.Empty))
            return TypedResults.BadRequest("At least one valid zone ID is required");
        if (zoneIds.Any(zoneId => !authContext.CanRoute(id, zoneId)))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        if (await playerManager.GetByIdAsync(id) is null)
            return TypedResults.NotFound();

        try
        {
            await route(id, zoneIds, CancellationToken.None);
            return TypedResults.NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }
    }
}
