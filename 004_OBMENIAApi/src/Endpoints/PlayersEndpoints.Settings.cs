/*
 * Handles requests that change one player's settings: assigning a playlist, switching playback
 * mode, getting an editable queue, seeking, and toggling favorite, PFL, crossfade, stream-URL
 * hiding and failover. Each handler first ends with 401 when RequireAuth returns true. It then
 * ends with 403 when the caller lacks rights, which is a per-player control check in most handlers
 * and an admin check for the stream-URL and failover settings. Before applying a change it loads
 * the player through IPlayerManager and returns 404 if the player is absent. Changes are applied
 * either through IPlayerManager calls or by setting properties on the loaded player entity. The
 * mode and queue handlers also work with IPlaylistManager or publish a PlaylistChangedEvent.
 */
using System.Collections.Concurrent;
using OBMENIA.Api.Auth;
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Contracts;
using OBMENIA.Core;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Licensing;

namespace OBMENIA.Api.Endpoints;

public static partial class PlayersEndpoints
{
    /// <summary>
    /// Guid.Empty counts as a missing playlist id. That check runs after the player lookup, so an
    /// unknown player returns 404 even when the playlist id is empty.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlaylist(
        Guid id,
        SetPlaylistRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        // Rights are checked against the route id before the player is loaded, so a caller without
        // control rights gets 403 even for an id that does not exist.
        if (!authContext.CanControlPlayer(id))
        {
            return TypedResults.StatusCode(403);
        }
        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        if (request.PlaylistId == Guid.Empty)
        {
            return TypedResults.BadRequest("Playlist ID is required");
        }

        await playerManager.SetPlaylistAsync(id, request.PlaylistId);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// SetPlayerModeAsync returns the playlist id that goes with the new mode. That id is then
    /// published in a PlaylistChangedEvent and echoed in the response together with the requested
    /// mode.
    /// </summary>
    private static async Task<Results<Ok<SetPlayerModeResponse>, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlayerMode(
        Guid id,
        SetPlayerModeRequest request,
        AuthContext authContext,
        IPlayerManager playerManager,
        IEventPublisher eventPublisher,
        CancellationToken ct)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.CanControlPlayer(id))
        {
            return TypedResults.StatusCode(403);
        }
        var player = await playerManager.GetByIdAsync(id, ct);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        var playlistId = await playerManager.SetPlayerModeAsync(id, request.Mode, ct);

        // Publishing happens only after SetPlayerModeAsync has completed, so the event carries the
        // playlist id that the mode change produced.
        await eventPublisher.PublishAsync(new PlaylistChangedEvent
        {
            PlaylistId = playlistId
        });

        return TypedResults.Ok(new SetPlayerModeResponse
        {
            PlaylistId = playlistId,
            Mode = request.Mode
        });
    }

    /// <summary>
    /// Makes sure the player ends up on a transient playlist and returns that playlist's id. A
    /// transient playlist that is already assigned is returned without any write. In the other
    /// branches a new or existing transient playlist is assigned to the player with
    /// SetPlaylistAsync before its id is returned.
    /// </summary>
    private static async Task<Results<Ok<EnsureEditableResponse>, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> EnsureEditableQueue(
        Guid id,
        AuthContext authContext,
        IPlayerManager playerManager,
        IPlaylistManager playlistManager,
        CancellationToken ct)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.CanControlPlayer(id))
        {
            return TypedResults.StatusCode(403);
        }
        var player = await playerManager.GetByIdAsync(id, ct);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        // If player has a playlist, check if it's transient (editable)
        Guid editablePlaylistId;
        if (player.PlaylistId.HasValue)
        {
            var currentPlaylistId = player.PlaylistId.Value;
            // A stored playlist id that no longer resolves gives null here and falls through to
            // the last branch, which replaces it with a transient playlist.
            var currentPlaylist = await playlistManager.GetByIdAsync(currentPlaylistId, ct);

            if (currentPlaylist is not null && !currentPlaylist.IsTransient)
            {
                // Current playlist is not transient - fork it
                var forked = await playlistManager.ForkToTransientAsync(id, player.Name, currentPlaylistId, ct);
                // The player is pointed at the fork so that the id returned to the caller is the
                // playlist the player actually uses.
                await playerManager.SetPlaylistAsync(id, forked.Id, ct);
                editablePlaylistId = forked.Id;
            }
            else if (currentPlaylist is not null && currentPlaylist.IsTransient)
            {
                // Already have a transient playlist
                editablePlaylistId = currentPlaylist.Id;
            }
            else
            {
                // Current playlist doesn't exist - get or create transient
                var transient = await playlistManager.GetOrCreateTransientAsync(id, player.Name, ct);
                await playerManager.SetPlaylistAsync(id, transient.Id, ct);
                editablePlaylistId = transient.Id;
            }
        }
        else
        {
            // No playlist - create transient
            var transient = await playlistManager.GetOrCreateTransientAsync(id, player.Name, ct);
            await playerManager.SetPlaylistAsync(id, transient.Id, ct);
            editablePlaylistId = transient.Id;
        }

        return TypedResults.Ok(new EnsureEditableResponse
        {
            PlaylistId = editablePlaylistId
        });
    }

    /// <summary>
    /// The position is wrapped in a Duration only after validation. Zero is accepted, and any
    /// negative value returns 400 once the player is known to exist.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> SeekPlayer(
        Guid id,
        SeekRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.CanControlPlayer(id))
        {
            return TypedResults.StatusCode(403);
        }
        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        if (request.Position < 0)
        {
            return TypedResults.BadRequest("Position must be non-negative");
        }

        await playerManager.SeekAsync(id, new Duration(request.Position));
        return TypedResults.NoContent();
    }

    /// <summary>
    /// The flag is set on the loaded entity, and the whole entity is then written back with
    /// UpdateAsync.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlayerFavorite(
        Guid id,
        SetFavoriteRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.CanControlPlayer(id))
        {
            return TypedResults.StatusCode(403);
        }
        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        player.IsFavorite = request.IsFavorite;
        await playerManager.UpdateAsync(player);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Sets IsPflEnabled on the player instance returned by GetByIdAsync.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlayerPfl(
        Guid id,
        SetPflRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.CanControlPlayer(id))
        {
            return TypedResults.StatusCode(403);
        }
        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        player.IsPflEnabled = request.IsPflEnabled;
        return TypedResults.NoContent();
    }

    /// <summary>
    /// The range check runs before the player lookup, so an out-of-range value returns 400 even for
    /// an unknown id. Both bounds are inclusive: 0 and 10 pass, while -1 or 11 fail.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlayerCrossfade(
        Guid id,
        SetCrossfadeRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.CanControlPlayer(id))
        {
            return TypedResults.StatusCode(403);
        }

        if (request.CrossfadeDuration < 0 || request.CrossfadeDuration > 10)
        {
            return TypedResults.BadRequest("Crossfade duration must be between 0 and 10 seconds");
        }

        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        player.CrossfadeDuration = request.CrossfadeDuration;
        await playerManager.UpdateAsync(player);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// This setting is admin-only. A true result from RequireAdmin ends with 403 instead of the
    /// per-player control check used by the handlers above.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetStreamUrlHidden(
        Guid id,
        SetStreamUrlHiddenRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        player.IsStreamUrlHidden = request.IsStreamUrlHidden;
        await playerManager.UpdateAsync(player);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// This handler is admin-only. Disabling failover clears IsOnBackup. Enabling it gives the
    /// player a positive crossfade if it has none and switches playback mode to RepeatAll.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetFailover(
        Guid id,
        SetFailoverRequest request,
        AuthContext authContext,
        IPlayerManager playerManager,
        IPlaylistManager playlistManager,
        AppSettings settings)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
        {
            return TypedResults.NotFound();
        }

        player.IsFailoverEnabled = request.IsFailoverEnabled;

        if (!request.IsFailoverEnabled)
        {
            // Disabling failover: ensure player is not in backup state
            player.IsOnBackup = false;
        }
        else if (request.IsFailoverEnabled)
        {
            // Enabling failover: ensure crossfade is set appropriately
            if (player.CrossfadeDuration <= 0)
            {
                // For example, with DefaultCrossfadeDuration 3 the player gets 3, and with 0 or a
                // negative setting it gets 2. A player whose crossfade is already above 0 keeps
                // its value.
                player.CrossfadeDuration = settings.DefaultCrossfadeDuration > 0
                    ? settings.DefaultCrossfadeDuration
                    : 2f;
            }

            // Set player to Auto mode
            await playerManager.SetPlayerModeAsync(id, PlaybackMode.RepeatAll);
        }

        // The entity changes made above to the failover flag, backup state and crossfade are saved
        // only here, after the separate mode change through SetPlayerModeAsync.
        await playerManager.UpdateAsync(player);
        return TypedResults.NoContent();
    }
}
