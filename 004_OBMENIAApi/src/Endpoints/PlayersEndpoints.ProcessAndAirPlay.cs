using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using OBMENIA.SoundMachine.Accounts;

namespace OBMENIA.Api.Endpoints;

public static partial class PlayersEndpoints
{
    // POST /api/players/{id}/attach-process
    // Binds a player to a running Windows process so streaming flips from whole-desktop
    // loopback to per-process loopback. License-gated, Admin only
    // (because this is a server-side config change that affects all users).
    //
    // Body: { "processName": "Spotify.exe", "processPidHint": 1234 (optional) }
    //
    // The actual capture swap happens inside IPlayerManager.PlayAsync — we just stop
    // any active stream (so the next play picks up the new binding), persist the
    // process fields, then start the stream.
    private static async Task<Results<Ok<AttachProcessResponse>, BadRequest<string>, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>>
        AttachProcess(
            Guid id,
            AttachProcessRequest request,
            AuthContext authContext,
            LicenseManager licenseManager,
            IProcessLoopbackCapture capture,
            IPlayerManager playerManager,
            CancellationToken ct)
    {
        // Gate order matters: 401 for unauthenticated callers comes before any 403, and the 501
        // for unsupported capture is reached only after the auth, admin and license checks pass.
        if (authContext.RequireAuth())         return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())        return TypedResults.StatusCode(403);
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.ProcessLoopback))
                                                return TypedResults.StatusCode(403);
        if (!capture.IsSupported)              return TypedResults.StatusCode(501);

        // This check must stay before the regex, since Regex.IsMatch throws on a null input. The
        // pattern is case-sensitive, so a name ending in ".EXE" is rejected.
        if (string.IsNullOrWhiteSpace(request.ProcessName))
            return TypedResults.BadRequest("processName is required");
        // Reject path traversal / UNC / multi-component names at the door.
        if (!System.Text.RegularExpressions.Regex.IsMatch(request.ProcessName, @"^[A-Za-z0-9._-]+\.exe$"))
            return TypedResults.BadRequest("processName must be a bare executable filename (e.g. Spotify.exe)");
        // The body is fully validated before the player lookup, so a bad body gets 400 even when
        // the id does not exist.
        if (capture.IsSelfProcess(request.ProcessName))
            return TypedResults.BadRequest("Cannot capture OBMENIA's own process; this would create an audio feedback loop.");

        // From here the player must exist and be local before any stream is stopped or any binding
        // is written.
        var player = await playerManager.GetByIdAsync(id, ct);
        if (player is null) return TypedResults.NotFound();

        // Process-by-Name binding only makes sense for local devices. AirPlay /
        // Spotify Connect players capture from a remote source by definition —
        // there's no local audio for OBMENIA to grab.
        if (player.Type == SourceType.AirPlay)
        {
            return TypedResults.BadRequest(
                "Process-by-Name binding is only supported on local devices. " +
                "AirPlay / Spotify Connect players capture from a remote source already.");
        }

        // If a stream is active, stop it first so the next PlayAsync re-reads the
        // binding. Otherwise just persist and start fresh.
        if (player.State != PlaybackState.Stopped)
            await playerManager.StopAsync(id, ct);

        // Process binds are LOCAL — don't push Process* fields to the cloud AP
        // (the server can't enumerate THIS service account's Windows processes).
        player.ProcessName = request.ProcessName;
        player.ProcessPidHint = request.ProcessPidHint;
        player.ProcessAttachmentState = ProcessAttachmentState.Idle;

        // UpdateAsync has to run before PlayAsync so the play reads the binding just persisted. If
        // UpdateAsync throws, PlayAsync is not attempted.
        try
        {
            await playerManager.UpdateAsync(player, ct);
            await playerManager.PlayAsync(id, ct);
        }
        catch (InvalidOperationException ex)
        {
            // Surface a rejected bind as 400 rather than the catch-all 500.
            return TypedResults.BadRequest(ex.Message);
        }

        // Re-read for the response — PlayerManager.PlayAsync may have refined the state.
        var final = await playerManager.GetByIdAsync(id, ct);
        // If the player vanished between the calls, the response carries a null ProcessName and
        // reports Waiting.
        return TypedResults.Ok(new AttachProcessResponse
        {
            PlayerId        = id,
            ProcessName     = final?.ProcessName,
            AttachmentState = (final?.ProcessAttachmentState ?? ProcessAttachmentState.Idle).ToString(),
        });
    }

    // ==================================================================
    // AirPlay receiver identity — the per-device advertised name and
    // the per-device endpoint password.
    //
    // These must be REST-only, NOT MCP tools: the MCP tools run as the agent
    // identity (agent- or license-owner-derived), and SetAirPlayName's post-
    // mutation hook *restarts* the receiver. A name edit issued as an agent
    // would restart the shared license receiver's listener, tearing down
    // EVERY playing device (restart-blast-radius). So these endpoints are
    // gated explicitly: authenticated and admin.
    // ==================================================================

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>>
        SetAirPlayName(Guid id, SetAirPlayNameRequest request,
                       AuthContext authContext, IPlayerManager playerManager,
                       CancellationToken ct)
    {
        // Same gate order as AttachProcess: 401 before 403, and no lookup until both pass.
        if (authContext.RequireAuth())   return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())  return TypedResults.StatusCode(403);

        var player = await playerManager.GetByIdAsync(id, ct);
        if (player is null) return TypedResults.NotFound();
        // The type is checked before the name is validated, so a non-AirPlay id gets this error
        // whatever the body holds.
        if (player.Type != SourceType.AirPlay)
            return TypedResults.BadRequest("Only AirPlay players have an advertised name.");

        // A missing name stays null. A whitespace-only name trims to empty and so clears the
        // override below. The 63 limit applies to the trimmed length, so surrounding spaces never
        // push a name over it.
        var name = request.AirPlayName?.Trim();
        if (name is not null && name.Length > 63)
            return TypedResults.BadRequest("airPlayName must be at most 63 characters.");

        // Empty string / null both clear the override and fall back to the
        // default "IxtaRo (<speaker>)". SetAirPlayNameAsync validates the
        // charset (reject-not-sanitise) and fires the listener-restart hook.
        await playerManager.SetAirPlayNameAsync(id, string.IsNullOrEmpty(name) ? null : name, ct);
        return TypedResults.NoContent();
    }

    // Auto-retune follow flag — the device-page toggle for whether
    // OBMENIA rides the AirPlay sender's volume. Plain PATCH of the columns (no
    // listener restart — the flag is read live when a sender's volume arrives,
    // same as AirPlayBufferFrames). Same gate as the rename/password mutators.
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>>
        SetAirPlayFollowSenderVolume(Guid id, SetAirPlayFollowSenderVolumeRequest request,
                                     AuthContext authContext, IPlayerManager playerManager,
                                     CancellationToken ct)
    {
        // Gate order matches the rename and password endpoints.
        if (authContext.RequireAuth())   return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())  return TypedResults.StatusCode(403);

        var player = await playerManager.GetByIdAsync(id, ct);
        if (player is null) return TypedResults.NotFound();
        if (player.Type != SourceType.AirPlay)
            return TypedResults.BadRequest("Only AirPlay players can follow the sender volume.");

        // The request value is written as given. Only the flag changes on the loaded player before
        // the update.
        player.AirPlayFollowSenderVolume = request.AirPlayFollowSenderVolume;
        await playerManager.UpdateAsync(player, ct);
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>>
        SetAirPlayPassword(Guid id, SetAirPlayPasswordRequest request,
                           AuthContext authContext, IPlayerManager playerManager,
                           CancellationToken ct)
    {
        // Gate order matches the rename endpoint.
        if (authContext.RequireAuth())   return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())  return TypedResults.StatusCode(403);

        // The password is passed through untrimmed and unvalidated here, so any clearing or
        // checking of it happens inside SetAirPlayPasswordAsync.
        var player = await playerManager.GetByIdAsync(id, ct);
        if (player is null) return TypedResults.NotFound();
        if (player.Type != SourceType.AirPlay)
            return TypedResults.BadRequest("Only AirPlay players can have an endpoint password.");

        // Null / empty / whitespace-only clears (receiver falls back to the
        // account PIN).
        await playerManager.SetAirPlayPasswordAsync(id, request.AirPlayPassword, ct);
        return TypedResults.NoContent();
    }

    // GET /api/players/{id}/artwork — the receiver-created player's album art,
    // for the webapp device-page "NOW PLAYING VIA <SENDER>" block. Gated on
    // authentication plus access to the player. 404 when there's nothing
    // cached (no cover yet, or never playing).
    //
    // Pure byte payload: the bytes are opaque, so the server guarantees nothing
    // about dimensions. The sender MIME sniffed at the receiver is passed through.
    private static Results<FileContentHttpResult, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>
        GetArtwork(Guid id, AuthContext authContext, IPlayerManager playerManager)
    {
        // Authentication is checked first, so an anonymous caller gets 401 rather than a
        // per-player 403.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (!authContext.CanAccessPlayer(id))
            return TypedResults.StatusCode(403);

        // This is a synchronous lookup with no cancellation token. A null result means nothing is
        // cached for this id, and that includes ids of players that don't exist.
        var art = playerManager.GetAirPlayArtwork(id);
        if (art is null) return TypedResults.NotFound();

        // Pure bytes — no width/height/square headers; rendering geometry is
        // the client's job.
        return TypedResults.File(art.Value.Bytes, art.Value.ContentType);
    }
}
