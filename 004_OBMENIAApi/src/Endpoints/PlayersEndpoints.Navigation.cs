/*
 * HTTP handlers for moving between tracks on a player and for liking or disliking the current
 * SoundMachine track. Every handler runs the same checks in order: authentication (401),
 * permission to control this player (403), then player existence (404). Only then does it call
 * IPlayerManager. SoundMachine failures are turned into status codes: a refused skip gives 429, an
 * unavailable action gives 409 through Conflict409, and any other SoundMachineException gives 400
 * with its message.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Serialization;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Endpoints;

public static partial class PlayersEndpoints
{
    internal static async Task<Results<NoContent, NotFound, BadRequest<string>, JsonHttpResult<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> NextTrack(
        Guid id, AuthContext authContext, IPlayerManager playerManager)
    {
        // RequireAuth returning true means the caller is rejected. Because this check runs first,
        // an anonymous caller gets 401 rather than 403 or 404.
        if (authContext.RequireAuth()) { return TypedResults.Unauthorized(); }
        if (!authContext.CanControlPlayer(id)) { return TypedResults.StatusCode(403); }
        if (await playerManager.GetByIdAsync(id) is null) { return TypedResults.NotFound(); }
        // NextTrack does not check the player type. SoundMachine skip limits come back from the
        // manager as exceptions. Catch clauses are tried in order, so the two specific handlers
        // come before the general SoundMachineException one.
        try { await playerManager.NextTrackAsync(id); }
        catch (SoundMachineSkipNotAllowedException ex) { return TypedResults.Json(ex.Message, ApiJsonContext.Default.String, statusCode: 429); }
        catch (SoundMachineActionUnavailableException ex) { return Conflict409(ex); }
        catch (SoundMachineException ex) { return TypedResults.BadRequest(ex.Message); }
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Toggles the like state for the currently playing SoundMachine track.
    /// </summary>
    internal static async Task<Results<Ok<SoundMachineLikeResponse>, NotFound, BadRequest<string>, JsonHttpResult<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> ToggleSoundMachineLike(
        Guid id, AuthContext authContext, IPlayerManager playerManager, CancellationToken ct)
    {
        if (authContext.RequireAuth()) { return TypedResults.Unauthorized(); }
        if (!authContext.CanControlPlayer(id)) { return TypedResults.StatusCode(403); }
        if (await playerManager.GetByIdAsync(id, ct) is not { } player) { return TypedResults.NotFound(); }
        // Liking only applies to SoundMachine players. Any other source type gets 400 before the
        // manager is called.
        if (player.Type != SourceType.SoundMachine) { return TypedResults.BadRequest("Not a SoundMachine player"); }

        // The manager can still report a missing player by throwing after the lookup above has
        // succeeded. IsPlayerNotFound turns that case into 404. Any other
        // InvalidOperationException becomes 400.
        try
        {
            var liked = await playerManager.ToggleSoundMachineLikeAsync(id, ct);
            return TypedResults.Ok(new SoundMachineLikeResponse { Liked = liked });
        }
        catch (SoundMachineActionUnavailableException ex) { return Conflict409(ex); }
        catch (SoundMachineException ex) { return TypedResults.BadRequest(ex.Message); }
        catch (InvalidOperationException ex) when (IsPlayerNotFound(ex)) { return TypedResults.NotFound(); }
        catch (InvalidOperationException ex) { return TypedResults.BadRequest(ex.Message); }
    }
    /// <summary>
    /// Dislikes (blocks) the currently playing SoundMachine track and skips to the next.
    /// Returns 409 if the action is not available.
    /// </summary>
    internal static async Task<Results<Ok<SoundMachineDislikeResponse>, NotFound, BadRequest<string>, JsonHttpResult<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> DislikeSoundMachineTrack(
        Guid id, AuthContext authContext, IPlayerManager playerManager, CancellationToken ct)
    {
        if (authContext.RequireAuth()) { return TypedResults.Unauthorized(); }
        if (!authContext.CanControlPlayer(id)) { return TypedResults.StatusCode(403); }
        if (await playerManager.GetByIdAsync(id, ct) is not { } player) { return TypedResults.NotFound(); }
        if (player.Type != SourceType.SoundMachine) { return TypedResults.BadRequest("Not a SoundMachine player"); }

        try
        {
            // The response copies both flags from the manager's result: whether the track was
            // blocked and whether it was skipped.
            var result = await playerManager.DislikeSoundMachineTrackAsync(id, ct);
            return TypedResults.Ok(new SoundMachineDislikeResponse { Blocked = result.Blocked, Skipped = result.Skipped });
        }
        catch (SoundMachineActionUnavailableException ex) { return Conflict409(ex); }
        catch (SoundMachineException ex) { return TypedResults.BadRequest(ex.Message); }
        catch (InvalidOperationException ex) when (IsPlayerNotFound(ex)) { return TypedResults.NotFound(); }
        catch (InvalidOperationException ex) { return TypedResults.BadRequest(ex.Message); }
    }

    /// <summary>
    /// Writes the exception message as a JSON string body with status 409. It uses the String type
    /// info from ApiJsonContext.
    /// </summary>
    private static JsonHttpResult<string> Conflict409(SoundMachineActionUnavailableException ex) =>
        TypedResults.Json(ex.Message, ApiJsonContext.Default.String, statusCode: 409);

    /// <summary>
    /// Matches on message text, ignoring case, anywhere in the message. For example, "Player X Not
    /// Found" matches. Any unrelated message that contains the phrase also matches.
    /// </summary>
    private static bool IsPlayerNotFound(InvalidOperationException ex) =>
        ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase);

    internal static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> PreviousTrack(
        Guid id, AuthContext authContext, IPlayerManager playerManager)
    {
        if (authContext.RequireAuth()) { return TypedResults.Unauthorized(); }
        if (!authContext.CanControlPlayer(id)) { return TypedResults.StatusCode(403); }
        if (await playerManager.GetByIdAsync(id) is not { } player) { return TypedResults.NotFound(); }

        // Unlike NextTrack, going back is refused for SoundMachine players here with 400, and the
        // manager is never asked.
        if (player.Type == SourceType.SoundMachine)
        {
            return TypedResults.BadRequest("Skipping is not available for SoundMachine players");
        }

        // This call has no try block, so any exception it throws is not turned into a status code
        // by this handler.
        await playerManager.PreviousTrackAsync(id);
        return TypedResults.NoContent();
    }

    internal static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> GotoTrack(
        Guid id, GotoTrackRequest request, AuthContext authContext, IPlayerManager playerManager)
    {
        if (authContext.RequireAuth()) { return TypedResults.Unauthorized(); }
        if (!authContext.CanControlPlayer(id)) { return TypedResults.StatusCode(403); }
        if (await playerManager.GetByIdAsync(id) is not { } player) { return TypedResults.NotFound(); }

        // The type check comes before the index check. A SoundMachine request with index -1
        // therefore gets the skipping message, not the index message.
        if (player.Type == SourceType.SoundMachine)
        {
            return TypedResults.BadRequest("Skipping is not available for SoundMachine players");
        }

        // Only negative indexes are rejected here, so 0 is accepted. No upper bound is checked in
        // this handler; GotoTrackAsync receives any non-negative value as given.
        if (request.TrackIndex < 0)
        {
            return TypedResults.BadRequest("Track index must be non-negative");
        }

        await playerManager.GotoTrackAsync(id, request.TrackIndex);
        return TypedResults.NoContent();
    }

}
