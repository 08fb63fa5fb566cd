/*
 * Exposes playlist management over HTTP under /api/playlists, binding each route to a static
 * handler that checks the caller, validates input and then delegates to IPlaylistManager and
 * related services. Every handler runs its checks in the same order: 401 when RequireAuth reports
 * true, then 403 for the role tier, then 404 when the playlist lookup returns null, then 400 for
 * bad input, and only after that does it change state. Every playlist sent back to a client is
 * shaped by MapToResponse, so the response format is defined in one place. The bulk folder import
 * chains the media library, the scan coordinator and the bulk importer in a fixed order.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Media;
using OBMENIA.Media.Services;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Holds no state of its own; each handler receives its request body, route id, AuthContext and
/// services as parameters bound by minimal APIs for each request.
/// </summary>
public static class PlaylistsEndpoints
{
    /// <summary>
    /// Extension method run once on the application's route builder; putting every route on one
    /// group gives each path the /api/playlists prefix and the Playlists OpenAPI tag.
    /// </summary>
    public static void MapPlaylistsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/playlists")
            .WithTags("Playlists");

        // The empty pattern maps the group root itself, GET /api/playlists; the discard drops the
        // builder that the metadata chain returns.
        _ = group.MapGet("", GetAllPlaylists)
            .WithName("GetAllPlaylists")
            .WithSummary("Get all playlists")
            .Produces<PlaylistResponse[]>();

        // The guid constraint means a request whose id is not a GUID does not match this route, so
        // GetPlaylist is never called with a malformed id.
        _ = group.MapGet("{id:guid}", GetPlaylist)
            .WithName("GetPlaylist")
            .WithSummary("Get a playlist by ID")
            .Produces<PlaylistResponse>()
            .Produces(404);

        // The Produces entries only describe responses for OpenAPI; they do not change what a
        // handler actually returns.
        _ = group.MapPost("", CreatePlaylist)
            .WithName("CreatePlaylist")
            .WithSummary("Create a new playlist")
            .Produces<PlaylistResponse>(201)
            .Produces(400)
            .Produces(403);

        // Literal segments such as import and bulk-from-folder sit beside the {id:guid} routes
        // without clashing, because a guid-constrained segment cannot match plain words.
        _ = group.MapPost("import", ImportPlaylist)
            .WithName("ImportPlaylist")
            .WithSummary("Import playlist from M3U or PLS file")
            .Produces<PlaylistResponse>(201)
            .Produces(400)
            .Produces(403);

        _ = group.MapPost("bulk-from-folder", BulkFromFolder)
            .WithName("BulkPlaylistsFromFolder")
            .WithSummary("Create one playlist per subfolder under a root path; sync existing on re-run")
            .Produces<BulkFromFolderResponse>()
            .Produces(400)
            .Produces(403);

        _ = group.MapPost("{id:guid}/export", ExportPlaylist)
            .WithName("ExportPlaylist")
            .WithSummary("Export playlist to file")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        _ = group.MapPost("{id:guid}/tracks", AddTracks)
            .WithName("AddTracks")
            .WithSummary("Add tracks to playlist")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        _ = group.MapPut("{id:guid}/mode", SetPlaybackMode)
            .WithName("SetPlaybackMode")
            .WithSummary("Set playback mode")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        _ = group.MapDelete("{id:guid}", DeletePlaylist)
            .WithName("DeletePlaylist")
            .WithSummary("Delete a playlist")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        _ = group.MapPost("{id:guid}/reorder", ReorderTracks)
            .WithName("ReorderTracks")
            .WithSummary("Reorder tracks in playlist")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        _ = group.MapDelete("{id:guid}/tracks", RemoveTracks)
            .WithName("RemoveTracks")
            .WithSummary("Remove tracks from playlist")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        _ = group.MapPut("{id:guid}", UpdatePlaylist)
            .WithName("UpdatePlaylist")
            .WithSummary("Update/rename a playlist")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        _ = group.MapPost("{id:guid}/duplicate", DuplicatePlaylist)
            .WithName("DuplicatePlaylist")
            .WithSummary("Duplicate a playlist")
            .Produces<PlaylistResponse>(201)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        _ = group.MapGet("{id:guid}/verify", VerifyPlaylist)
            .WithName("VerifyPlaylist")
            .WithSummary("Verify playlist track file paths")
            .Produces<VerifyPlaylistResponse>()
            .Produces(404);

        _ = group.MapPut("{id:guid}/favorite", SetPlaylistFavorite)
            .WithName("SetPlaylistFavorite")
            .WithSummary("Toggle playlist favorite status")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        // Promote answers 200 with the updated playlist rather than 201, matching the Ok result
        // its handler returns.
        _ = group.MapPost("{id:guid}/promote", PromotePlaylist)
            .WithName("PromotePlaylist")
            .WithSummary("Promote a transient (per-player working) playlist into a normal library playlist")
            .Produces<PlaylistResponse>(200)
            .Produces(403)
            .Produces(404);
    }

    private static async Task<Results<Ok<PlaylistResponse[]>, UnauthorizedHttpResult>> GetAllPlaylists(
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        // A true result from RequireAuth means the caller must be turned away; testing it first
        // means unauthenticated callers get 401 before any role check or playlist lookup.
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        // The boolean is passed straight to the manager, which defines its meaning; each playlist
        // is projected through MapToResponse, so every entry carries its full track list.
        var playlists = await playlistManager.GetAllAsync(true);
        var responses = playlists.Select(MapToResponse).ToArray();
        return TypedResults.Ok(responses);
    }

    private static async Task<Results<Ok<PlaylistResponse>, NotFound, UnauthorizedHttpResult>> GetPlaylist(
        Guid id,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        // A null result from GetByIdAsync is the only not-found signal these handlers rely on.
        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        return TypedResults.Ok(MapToResponse(playlist));
    }

    private static async Task<Results<Created<PlaylistResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> CreatePlaylist(
        CreatePlaylistRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        // Create, add tracks, set mode, reorder, remove tracks, rename and promote need only
        // operator level, while import, bulk import, export, delete, duplicate and favorite go
        // through RequireAdmin; the read-only routes need only authentication.
        if (!authContext.IsOperatorOrAbove)
        {
            return TypedResults.StatusCode(403);
        }

        // Whitespace-only names are rejected along with null and empty ones, but an accepted name
        // is stored exactly as sent, without trimming.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return TypedResults.BadRequest("Playlist name is required");
        }

        // The id is generated here rather than by the manager, so the Location header and the
        // response body can use it as soon as CreateAsync returns.
        var playlist = new Playlist(Guid.NewGuid(), request.Name);
        await playlistManager.CreateAsync(playlist);

        var response = MapToResponse(playlist);
        return TypedResults.Created($"/api/playlists/{playlist.Id}", response);
    }

    private static async Task<Results<Created<PlaylistResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> ImportPlaylist(
        ImportPlaylistRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        // A true result from RequireAdmin means the caller lacks admin rights; import then reads a
        // path on the server's filesystem named by the caller.
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        if (string.IsNullOrWhiteSpace(request.FilePath))
        {
            return TypedResults.BadRequest("File path is required");
        }

        // The check runs on the machine hosting the API, and a relative path resolves against the
        // process's current directory.
        if (!File.Exists(request.FilePath))
        {
            return TypedResults.BadRequest($"File not found: {request.FilePath}");
        }

        try
        {
            var playlist = await playlistManager.ImportAsync(request.FilePath);
            var response = MapToResponse(playlist);
            return TypedResults.Created($"/api/playlists/{playlist.Id}", response);
        }
        catch (Exception ex)
        {
            // Any exception from ImportAsync becomes a 400 carrying the exception message, so a
            // file that fails to import is reported as bad input instead of a server error.
            return TypedResults.BadRequest($"Failed to import playlist: {ex.Message}");
        }
    }

    // POST /api/playlists/bulk-from-folder
    private static async Task<Results<Ok<BulkFromFolderResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> BulkFromFolder(
        BulkFromFolderRequest request,
        AuthContext authContext,
        IMediaLibrary library,
        LibraryScanCoordinator scanCoordinator,
        BulkPlaylistImporter importer,
        CancellationToken ct)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        if (string.IsNullOrWhiteSpace(request.Path))
        {
            return TypedResults.BadRequest("Folder path is required");
        }

        // Existence is checked on the raw request path; only the normalized form is passed on, so
        // the library and the importer both see the same root string.
        if (!Directory.Exists(request.Path))
        {
            return TypedResults.BadRequest($"Folder not found: {request.Path}");
        }

        try
        {
            // The same normalized root feeds both AddFolderAsync and the importer, which keeps the
            // folder registered in step 1 and the folder imported in step 4 identical.
            var normalizedRoot = LibraryPaths.Normalize(request.Path);

            // 1. Add the root folder to the library, including subfolders, without watching it.
            var result = await library.AddFolderAsync(normalizedRoot, true, false, ct);
            // The scan below is driven by the Id and Path of the folder the library returned, not
            // by the request path.
            var folder = result.Folder;

            // 2. Start a media scan for this root folder.
            var scanId = scanCoordinator.StartFolderScan(folder.Id, folder.Path);

            // StartFolderScan can return null; then nothing is awaited and the importer works with
            // whatever the library already holds for that root.
            if (scanId is { } id)
            {
                // 3. Wait for the scan to finish so the library holds the scanned files
                //    before the importer reads them.
                await scanCoordinator.WaitForCompletionAsync(id);
            }

            // 4. Build the playlists from the scanned files; an unknown mode falls back to the default.
            if (!Enum.TryParse<BulkImportMode>(request.Mode, ignoreCase: true, out var mode))
            {
                // A null, empty or unrecognised Mode lands here and gets the enum's zero value;
                // Enum.TryParse also accepts numeric text, which parses to that underlying value.
                mode = default;
            }

            // The optional Name from the request is handed to the importer unchanged, and may be
            // null.
            var summary = await importer.ImportAsync(normalizedRoot, mode, request.Name, ct);

            // The importer's summary counts are copied field by field into the response, so a new
            // summary field appears in the API only once it is added here.
            return TypedResults.Ok(new BulkFromFolderResponse
            {
                FoldersFound = summary.FoldersFound,
                PlaylistsCreated = summary.PlaylistsCreated,
                PlaylistsSynced = summary.PlaylistsSynced,
                TracksAdded = summary.TracksAdded,
                TracksRemoved = summary.TracksRemoved
            });
        }
        catch (Exception ex)
        {
            // A failure in any of the four steps, including cancellation through ct, ends here as
            // 400 with the exception message; this handler does not undo steps that already
            // completed, such as adding the folder.
            return TypedResults.BadRequest($"Bulk import failed: {ex.Message}");
        }
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> ExportPlaylist(
        Guid id,
        ExportPlaylistRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        // The playlist lookup comes before the path check, so an unknown id gives 404 even when
        // the file path is empty.
        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        if (string.IsNullOrWhiteSpace(request.FilePath))
        {
            return TypedResults.BadRequest("File path is required");
        }

        try
        {
            // Writes to a server-side path chosen by the caller; any exception from the export
            // becomes 400 with its message.
            await playlistManager.ExportAsync(id, request.FilePath);
            return TypedResults.NoContent();
        }
        catch (Exception ex)
        {
            return TypedResults.BadRequest($"Failed to export playlist: {ex.Message}");
        }
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> AddTracks(
        Guid id,
        AddTracksRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.IsOperatorOrAbove)
        {
            return TypedResults.StatusCode(403);
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        // Null and empty path arrays are both rejected; because the lookup runs first, an unknown
        // id still gives 404 here.
        if (request.Paths is null || request.Paths.Length == 0)
        {
            return TypedResults.BadRequest("At least one track path is required");
        }

        // Create track objects from paths
        var tracks = request.Paths.Select(path =>
        {
            // The title is the file name without directory or extension, for example
            // /music/Album/01 Intro.flac gives 01 Intro; a path ending in a separator gives an
            // empty title.
            var title = System.IO.Path.GetFileNameWithoutExtension(path);
            return new Track(Guid.NewGuid(), path, title);
        });

        // Select is lazy, so the new track ids are generated while the manager enumerates the
        // sequence; paths are not checked for existence or duplicates here.
        await playlistManager.AddTracksAsync(id, tracks);
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlaybackMode(
        Guid id,
        SetPlaybackModeRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.IsOperatorOrAbove)
        {
            return TypedResults.StatusCode(403);
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        // Transient playlists are a player's working queue; their mode must be set
        // through the owning player instead.
        if (playlist.IsTransient)
        {
            // The error names the owning player and points the caller to that player's mode route,
            // and no mode change is made.
            return TypedResults.BadRequest(
                $"Playlist {id} is the working queue of player {playlist.OwnerPlayerId}. " +
                $"Use PUT /api/players/{playlist.OwnerPlayerId}/mode instead.");
        }

        // The requested mode is passed on without further checks in this handler.
        await playlistManager.SetModeAsync(id, request.Mode);
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> ReorderTracks(
        Guid id,
        ReorderPlaylistRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.IsOperatorOrAbove)
        {
            return TypedResults.StatusCode(403);
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        // Only the length is checked here: a playlist of 4 tracks needs exactly 4 entries, and a
        // null array is rejected the same way; anything beyond the count is left to
        // ReorderTracksAsync.
        if (request.NewOrder is null || request.NewOrder.Length != playlist.Tracks.Count)
        {
            return TypedResults.BadRequest("New order count must match track count");
        }

        try
        {
            await playlistManager.ReorderTracksAsync(id, request.NewOrder);
            return TypedResults.NoContent();
        }
        catch (Exception ex)
        {
            // Exceptions from the reorder become 400 with only the bare exception message as the
            // body.
            return TypedResults.BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// The explicit FromBody attribute makes the track ids bind from the body of this DELETE
    /// request.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> RemoveTracks(
        Guid id,
        [Microsoft.AspNetCore.Mvc.FromBody] RemoveTracksRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.IsOperatorOrAbove)
        {
            return TypedResults.StatusCode(403);
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        // A null or empty id list is rejected before anything is removed.
        if (request.TrackIds is null || request.TrackIds.Length == 0)
        {
            return TypedResults.BadRequest("At least one track ID is required");
        }

        try
        {
            await playlistManager.RemoveTracksAsync(id, request.TrackIds);
            // The playlist is read again after removal so that the emptiness test sees the state
            // after the tracks were taken out, not the object fetched before.
            var csPlaylist = await playlistManager.GetByIdAsync(id);
            if (csPlaylist is not null && csPlaylist.Tracks.Count== 0)
            {
                // Once the last track is gone, the player manager is asked to unload players for
                // this now-empty playlist.
                await playerManager.UnloadPlayersForEmptyPlaylistAsync(id);
            }
            return TypedResults.NoContent();
        }
        catch (Exception ex)
        {
            // An exception from the unload step also ends as 400, even though the tracks were
            // already removed by then.
            return TypedResults.BadRequest(ex.Message);
        }
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DeletePlaylist(
        Guid id,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        // The existence check makes an unknown id return 404 instead of leaving that case to
        // DeleteAsync.
        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        await playlistManager.DeleteAsync(id);
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> UpdatePlaylist(
        Guid id,
        UpdatePlaylistRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.IsOperatorOrAbove)
        {
            return TypedResults.StatusCode(403);
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return TypedResults.BadRequest("Playlist name is required");
        }

        // Only the name changes; the fetched object is modified in place and handed back to
        // UpdateAsync, after which the workspace is marked dirty.
        playlist.Name = request.Name;
        await playlistManager.UpdateAsync(playlist);
        await workspaceManager.MarkDirtyAsync();

        return TypedResults.NoContent();
    }

    private static async Task<Results<Created<PlaylistResponse>, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> DuplicatePlaylist(
        Guid id,
        DuplicatePlaylistRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        // Copying requires admin rights, and an unknown source id gives 404 before anything is
        // created.
        var sourcePlaylist = await playlistManager.GetByIdAsync(id);
        if (sourcePlaylist is null)
        {
            return TypedResults.NotFound();
        }

        // Generate new name if not provided
        var newName = string.IsNullOrWhiteSpace(request.NewName) 
            ? $"{sourcePlaylist.Name} (Copy)" 
            : request.NewName;

        // Create duplicate playlist
        var newPlaylist = new Playlist(Guid.NewGuid(), newName);
        // Only Mode is copied; CurrentIndex, ShuffleOrder, the favorite flag and the source path
        // keep whatever the new Playlist starts with.
        newPlaylist.Mode = sourcePlaylist.Mode;

        // The playlist is created before tracks are added, since AddTracksAsync addresses the
        // playlist by id.
        await playlistManager.CreateAsync(newPlaylist);

        if (sourcePlaylist.Tracks.Count > 0)
        {
            // Copy all tracks with new IDs (same paths - no file duplication)
            var duplicatedTracks = sourcePlaylist.Tracks.Select(t => new Track(Guid.NewGuid(), t.Path, t.Title)
            {
                Artist = t.Artist,
                Album = t.Album,
                Duration = t.Duration,
                Format = t.Format,
                ArtworkPath = t.ArtworkPath,
                IsStream = t.IsStream
            });

            // The copies get fresh track ids, so the two playlists share no track id, while
            // artist, album, duration, format, artwork path and the stream flag carry over.
            await playlistManager.AddTracksAsync(newPlaylist.Id, duplicatedTracks);
        }

        // Mark workspace as dirty so it gets persisted
        await workspaceManager.MarkDirtyAsync();

        // The new playlist is read back from the manager so the response includes the tracks just
        // added, not only the bare local object.
        var response = MapToResponse(await playlistManager.GetByIdAsync(newPlaylist.Id)!);
        return TypedResults.Created($"/api/playlists/{newPlaylist.Id}", response);
    }

    private static async Task<Results<Ok<VerifyPlaylistResponse>, NotFound, UnauthorizedHttpResult>> VerifyPlaylist(
        Guid id,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        var results = new List<VerifyTrackResult>();
        foreach (var track in playlist.Tracks)
        {
            // Skip verification for stream tracks (URLs)
            if (track.IsStream)
            {
                // Stream tracks are counted as valid without any check, since their paths are URLs
                // that File.Exists would report as missing.
                results.Add(new VerifyTrackResult
                {
                    TrackId = track.Id,
                    Path = track.Path,
                    Title = track.Title,
                    IsValid = true
                });
                continue;
            }

            // File.Exists also returns false for a path that names a directory or that the process
            // cannot access, so those tracks are reported as File not found too.
            var exists = File.Exists(track.Path);
            results.Add(new VerifyTrackResult
            {
                TrackId = track.Id,
                Path = track.Path,
                Title = track.Title,
                IsValid = exists,
                ErrorMessage = exists ? null : "File not found"
            });
        }

        // Each track adds exactly one result, so TotalTracks equals the track count; a stream, an
        // existing file and a missing file give 3 total, 2 valid and 1 invalid, and an empty
        // playlist gives all zeros.
        var response = new VerifyPlaylistResponse
        {
            TotalTracks = results.Count,
            ValidTracks = results.Count(r => r.IsValid),
            InvalidTracks = results.Count(r => !r.IsValid),
            Tracks = results.ToArray()
        };

        return TypedResults.Ok(response);
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetPlaylistFavorite(
        Guid id,
        SetFavoriteRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(403);
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        // The flag is set to the requested value rather than flipped, so repeating the same call
        // leaves the same state.
        playlist.IsFavorite = request.IsFavorite;
        await playlistManager.UpdateAsync(playlist);

        return TypedResults.NoContent();
    }

    private static async Task<Results<Ok<PlaylistResponse>, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> PromotePlaylist(
        Guid id,
        PromotePlaylistRequest request,
        AuthContext authContext,
        IPlaylistManager playlistManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        if (!authContext.IsOperatorOrAbove)
        {
            return TypedResults.StatusCode(403);
        }

        var playlist = await playlistManager.GetByIdAsync(id);
        if (playlist is null)
        {
            return TypedResults.NotFound();
        }

        // This handler does not check that the playlist is transient; PromoteTransientAsync
        // decides that, gets the new name as sent (possibly null), and any exception it throws is
        // not caught here.
        var promoted = await playlistManager.PromoteTransientAsync(id, request.NewName);
        return TypedResults.Ok(MapToResponse(promoted));
    }

    /// <summary>
    /// Every handler that returns a playlist passes it through here; the track and shuffle data are
    /// copied into new arrays, so the response does not follow later edits to the playlist.
    /// </summary>
    private static PlaylistResponse MapToResponse(Playlist playlist)
    {
        return new PlaylistResponse
        {
            Id = playlist.Id,
            Name = playlist.Name,
            Mode = playlist.Mode,
            CurrentIndex = playlist.CurrentIndex,
            TrackCount = playlist.Tracks.Count,
            ShuffleOrder = playlist.ShuffleOrder?.ToArray(),
            Tracks = playlist.Tracks.Select(t => new TrackResponse
            {
                Id = t.Id,
                Path = t.Path,
                Title = t.Title,
                Artist = t.Artist,
                Album = t.Album,
                Duration = t.Duration.TotalSeconds,
                IsStream = t.IsStream
            }).ToArray(),
            SourcePath = playlist.SourcePath,
            IsFavorite = playlist.IsFavorite,
            IsTransient = playlist.IsTransient
        };
    }

}
