/*
 * Implements the player settings endpoints for auto-ducking, AGC, detaching a captured process,
 * and SoundMachine source and account changes. Every handler runs the same sequence: an
 * authentication check, then either an admin check or a per-player control check, then a lookup of
 * the player by id that returns 404 when it is missing. After that, each handler validates the
 * request and changes the player entity. Where a handler persists or announces the change, it does
 * so through the player manager, the workspace manager or the event publisher. Each rejection ends
 * the request before anything is written.
 */
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Licensing.Services;
using OBMENIA.Api.Services;
using OBMENIA.Core.Events;
using OBMENIA.SoundMachine.Accounts;

namespace OBMENIA.Api.Endpoints;

public static partial class PlayersEndpoints
{
    // REQ-DUCK-8: set whether microphone input ducks other audio, and how much / how fast.
    private static async Task<Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.NoContent,
        Microsoft.AspNetCore.Http.HttpResults.NotFound,
        Microsoft.AspNetCore.Http.HttpResults.BadRequest<string>,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult,
        Microsoft.AspNetCore.Http.HttpResults.StatusCodeHttpResult>> SetDucking(
        Guid id, SetDuckingRequest request, AuthContext authContext, IPlayerManager playerManager)
    {
        // RequireAuth returning true means the caller is not authenticated, and checking it first
        // makes 401 win over 403.
        if (authContext.RequireAuth())
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var player = await playerManager.GetByIdAsync(id);
        if (player == null)
            return Microsoft.AspNetCore.Http.TypedResults.NotFound();
        // The type check runs before the range checks, so a non-Input player gets this message
        // even when its values are out of range.
        if (player.Type != SourceType.Input)
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest("Auto-ducking is only available on Input (microphone) players.");
        // A null DuckLevel skips this check, and the bounds are inclusive: 0 and 1 pass, 1.5 is
        // rejected.
        if (request.DuckLevel is { } level && (level < 0f || level > 1f))
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest("duckLevel must be between 0 and 1.");
        if (request.DuckFadeMs is { } fadeMs && fadeMs < 0)
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest("duckFadeMs must be zero or greater.");

        // All validation happens above, so a rejected request leaves the player untouched.
        // AutoDuckOthers is always overwritten, while level and fade change only when supplied, so
        // omitting DuckLevel keeps the stored value.
        player.AutoDuckOthers = request.AutoDuckOthers;
        if (request.DuckLevel is { } level2)
            player.DuckLevel = level2;
        if (request.DuckFadeMs is { } fadeMs2)
            player.DuckFadeMs = fadeMs2;
        await playerManager.UpdateAsync(player);

        // Push the new settings to the live player immediately when the concrete manager is in use.
        if (playerManager is PlayerManager concrete)
            concrete.ApplyDuckingSettings(id);

        return Microsoft.AspNetCore.Http.TypedResults.NoContent();
    }

    // REQ-PLAYER-3: edit an existing player's AGC config. Persist-only.
    private static async Task<Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.NoContent,
        Microsoft.AspNetCore.Http.HttpResults.NotFound,
        Microsoft.AspNetCore.Http.HttpResults.BadRequest<string>,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult,
        Microsoft.AspNetCore.Http.HttpResults.StatusCodeHttpResult>> SetAgc(
        Guid id, SetAgcRequest request, AuthContext authContext,
        IPlayerManager playerManager, IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        // Unlike ducking, AGC needs only control rights on this player, not admin rights.
        if (!authContext.CanControlPlayer(id))
            return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var player = await playerManager.GetByIdAsync(id);
        if (player == null)
            return Microsoft.AspNetCore.Http.TypedResults.NotFound();

        // Validation runs after the lookup, so an unknown id gives 404 even when the body is
        // invalid. A non-null result is the error text returned as the 400 body.
        var error = AgcRequestValidator.Validate(request);
        if (error != null)
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest(error);

        // The whole AGC settings object is replaced with one built from the request, not merged
        // field by field.
        player.Agc = request.ToSettings();

        await playerManager.UpdateAsync(player);
        // The workspace is flagged as changed only after the player update has completed.
        await workspaceManager.MarkDirtyAsync();
        return Microsoft.AspNetCore.Http.TypedResults.NoContent();
    }

    /// <summary>
    /// Admin-only handler that stops a player and drops the process it was bound to.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.NoContent,
        Microsoft.AspNetCore.Http.HttpResults.NotFound,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult,
        Microsoft.AspNetCore.Http.HttpResults.StatusCodeHttpResult>> DetachProcess(
        Guid id, AuthContext authContext, IPlayerManager playerManager, CancellationToken ct)
    {
        if (authContext.RequireAuth())
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var player = await playerManager.GetByIdAsync(id);
        if (player == null)
            return Microsoft.AspNetCore.Http.TypedResults.NotFound();
        // A missing player gives 404 before StopAsync is called. Only an existing player is
        // stopped, and its process binding is cleared so the next play does not capture it again.
        await playerManager.StopAsync(id, ct);
        // Both the process name and the PID hint are cleared, so no partial binding is left
        // behind.
        player.ProcessName = null;
        player.ProcessPidHint = null;
        return Microsoft.AspNetCore.Http.TypedResults.NoContent();
    }

    // Hot-swap a SoundMachine player's effect/music; the service validates the change and
    // returns an error message when it is rejected.
    internal static async Task<Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.NoContent,
        Microsoft.AspNetCore.Http.HttpResults.NotFound,
        Microsoft.AspNetCore.Http.HttpResults.BadRequest<string>,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult,
        Microsoft.AspNetCore.Http.HttpResults.StatusCodeHttpResult>> SetSoundMachineSource(
        Guid id, SetSoundMachineSourceRequest request, AuthContext authContext,
        IPlayerManager playerManager, SoundMachinePlayerService service)
    {
        if (authContext.RequireAuth())
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        if (!authContext.CanControlPlayer(id))
            return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var player = await playerManager.GetByIdAsync(id);
        if (player == null)
            return Microsoft.AspNetCore.Http.TypedResults.NotFound();

        // The service receives the loaded player with the request's kind, id and name unchecked. A
        // null result means it accepted the change (204), and any returned string becomes the 400
        // body.
        var error = await service.ChangeSourceAsync(player, request.Kind, request.Id, request.Name);
        return error == null
            ? Microsoft.AspNetCore.Http.TypedResults.NoContent()
            : Microsoft.AspNetCore.Http.TypedResults.BadRequest(error);
    }

    // Move a SoundMachine player between accounts: 409 when the target account is full.
    internal static async Task<Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.NoContent,
        Microsoft.AspNetCore.Http.HttpResults.NotFound,
        Microsoft.AspNetCore.Http.HttpResults.BadRequest<string>,
        Microsoft.AspNetCore.Http.HttpResults.Conflict<string>,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult,
        Microsoft.AspNetCore.Http.HttpResults.StatusCodeHttpResult>> SetSoundMachineAccount(
        Guid id, SetSoundMachineAccountRequest request, AuthContext authContext,
        IPlayerManager playerManager, [Microsoft.AspNetCore.Mvc.FromServices] ISmAccountStore? accountStore,
        [Microsoft.AspNetCore.Mvc.FromServices] ISoundMachinePlayback? soundMachine, IWorkspaceManager workspaceManager,
        IEventPublisher eventPublisher, CancellationToken ct)
    {
        if (authContext.RequireAuth())
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        // The account store is resolved as optional, and a null store means SoundMachine support
        // is absent, which is reported as 400.
        if (accountStore == null)
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest("SoundMachine is not available on this platform");

        // A missing or empty account id is rejected before the player lookup, so a bad body gives
        // 400 even for an unknown player.
        if (request.AccountId is not { } accountId || accountId == Guid.Empty)
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest("accountId is required");

        var player = await playerManager.GetByIdAsync(id, ct);
        if (player == null)
            return Microsoft.AspNetCore.Http.TypedResults.NotFound();
        if (player.Type != SourceType.SoundMachine)
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest("Not a SoundMachine player");

        var account = await accountStore.GetAsync(accountId, ct);
        // An unknown account is reported as 400, not 404, which keeps 404 meaning the player
        // itself was not found.
        if (account == null)
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                SoundMachinePlayerRules.Message(SoundMachinePlayerRules.Problem.UnknownAccount));

        // Moving to the account the player already uses is a no-op. It returns before the cap
        // check and the stop, so a repeated request does not interrupt playback.
        if (player.SoundMachineAccountId == accountId)
            return Microsoft.AspNetCore.Http.TypedResults.NoContent();

        // Enforce the 10-player cap on the target (this player excluded from the count).
        var others = SoundMachinePlayerRules.PlayersOn(accountId, await playerManager.GetAllAsync(ct), id);
        // PlayersOn excludes this player from the count. If the target already has 10 other
        // players, others is 10 and the move is refused; with 9, the move proceeds and the account
        // reaches 10.
        if (others >= 10)
            return Microsoft.AspNetCore.Http.TypedResults.Conflict(
                SoundMachinePlayerRules.Message(SoundMachinePlayerRules.Problem.AccountFull));

        // Invalidate the session regardless of old state: stop the transport and release the
        // playback instance, so the player can join a session on the new account later.
        await playerManager.StopAsync(id, ct);
        // The playback service is optional as well, and the null-conditional call skips the
        // release when it is absent.
        soundMachine?.Release(id);

        // The old state is captured before it is overwritten, with null treated as Idle, so the
        // published event can report the transition.
        var oldState = player.SoundMachineState ?? SoundMachineSessionState.Idle;

        // The account changes and the session resets to Idle with no error, matching the transport
        // that was stopped above.
        player.SoundMachineAccountId = accountId;
        player.SoundMachineState = SoundMachineSessionState.Idle;
        player.SoundMachineError = null;

        await workspaceManager.MarkDirtyAsync(ct);
        // The event is published even when the old state was already Idle, so listeners still
        // learn about the account change.
        await eventPublisher.PublishAsync(new SoundMachineSessionChangedEvent
        {
            PlayerId = id,
            AccountId = accountId,
            OldState = oldState,
            NewState = SoundMachineSessionState.Idle,
        }, ct);

        return Microsoft.AspNetCore.Http.TypedResults.NoContent();
    }
}
