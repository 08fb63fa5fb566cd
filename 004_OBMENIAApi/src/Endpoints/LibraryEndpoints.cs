/*
 * Serves the media library over HTTP under /api/library: searching and counting files, fetching
 * one file, stats, listing, adding and removing folders, and starting scans. Every handler first
 * asks AuthContext whether to reject the request, and the folder-changing and scan handlers also
 * run an admin check that answers 403. Reads and folder changes go through IMediaLibrary, and
 * domain entities are copied into response contracts by two mapping helpers. Scans are handed to
 * LibraryScanCoordinator, whose null result becomes a 409. SearchFiles and CountFiles build their
 * filter through the same BuildFilter, so the same query parameters select the same rows in both.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Endpoints;

public static class LibraryEndpoints
{
    /// <summary>
    /// Extension method to call on the route builder at startup; every route below shares the
    /// /api/library prefix and the "Library" tag, and routes with an {id:guid} constraint do not
    /// match ids that are not GUIDs, so those handlers never see a malformed id.
    /// </summary>
    public static void MapLibraryEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/library").WithTags("Library");

        group.MapGet("files", SearchFiles)
            .WithName("SearchLibraryFiles")
            .WithSummary("Search media files in the library")
            .Produces<MediaFileResponse[]>();

        group.MapGet("files/count", CountFiles)
            .WithName("CountLibraryFiles")
            .WithSummary("Count media files matching the given filters (no row payload)")
            .Produces<LibraryCountResponse>();

        group.MapGet("files/{id:guid}", GetFileById)
            .WithName("GetLibraryFile")
            .WithSummary("Get a media file by ID")
            .Produces<MediaFileResponse>()
            .Produces(404);

        group.MapGet("stats", GetStats)
            .WithName("GetLibraryStats")
            .WithSummary("Get library statistics")
            .Produces<LibraryStatsResponse>();

        group.MapGet("folders", GetFolders)
            .WithName("GetLibraryFolders")
            .WithSummary("Get all library folders")
            .Produces<LibraryFolderResponse[]>();

        group.MapPost("folders", AddFolder)
            .WithName("AddLibraryFolder")
            .WithSummary("Add a folder to the library")
            .WithDescription("Returns 409 with the existing folder when the path is already registered (reason \"exists\") or lies inside a registered recursive folder (reason \"covered\").")
            .Produces<LibraryFolderResponse>(201)
            .Produces<LibraryFolderConflictResponse>(409)
            .Produces(400)
            .Produces(403);

        group.MapDelete("folders/{id:guid}", RemoveFolder)
            .WithName("RemoveLibraryFolder")
            .WithSummary("Remove a folder and its files from the library")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPost("folders/{id:guid}/scan", ScanFolder)
            .WithName("ScanLibraryFolder")
            .WithSummary("Scan a specific library folder (non-blocking; returns scanId).")
            .Produces<ScanResponse>(202)
            .Produces(403)
            .Produces(404)
            .Produces(409);

        group.MapPost("scan", ScanAll)
            .WithName("ScanAllLibraryFolders")
            .WithSummary("Scan all library folders (non-blocking; returns scanId).")
            .Produces<ScanResponse>(202)
            .Produces(403)
            .Produces(409);
    }

    /// <summary>
    /// Filter, sort and paging values come from the query string; offset 0 and limit 500 are only
    /// defaults and are passed to SearchFilesAsync as given, with no clamping here.
    /// </summary>
    private static async Task<Results<Ok<MediaFileResponse[]>, UnauthorizedHttpResult>> SearchFiles(
        IMediaLibrary library,
        AuthContext auth,
        string? query = null,
        int? yearMin = null,
        int? yearMax = null,
        int? durationMin = null,
        int? durationMax = null,
        int? trackNumberMin = null,
        int? trackNumberMax = null,
        string? orderBy = null,
        bool orderDesc = false,
        int offset = 0,
        int limit = 500)
    {
        // A true result from RequireAuth ends the request with 401 before the library is touched;
        // every handler in this class starts with this check.
        if (auth.RequireAuth()) return TypedResults.Unauthorized();

        var filter = BuildFilter(query, yearMin, yearMax, durationMin, durationMax,
            trackNumberMin, trackNumberMax, orderBy, orderDesc);
        var files = await library.SearchFilesAsync(filter, offset, limit);
        var results = files.Select(MapFileResponse).ToArray();
        return TypedResults.Ok(results);
    }

    /// <summary>
    /// Takes the same filter parameters as SearchFiles but no sort or paging, since order does not
    /// change a count; BuildFilter is given null and false for the sort arguments.
    /// </summary>
    private static async Task<Results<Ok<LibraryCountResponse>, UnauthorizedHttpResult>> CountFiles(
        IMediaLibrary library,
        AuthContext auth,
        string? query = null,
        int? yearMin = null,
        int? yearMax = null,
        int? durationMin = null,
        int? durationMax = null,
        int? trackNumberMin = null,
        int? trackNumberMax = null)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();

        var filter = BuildFilter(query, yearMin, yearMax, durationMin, durationMax,
            trackNumberMin, trackNumberMax, null, false);
        var count = await library.CountFilesAsync(filter);
        return TypedResults.Ok(new LibraryCountResponse { TotalCount = count });
    }

    /// <summary>
    /// Copies the request values into a LibrarySearchFilter unchanged; the durationMin and
    /// durationMax parameters land in the fields named in seconds, and a null bound is kept as
    /// null.
    /// </summary>
    private static LibrarySearchFilter BuildFilter(string? query, int? yearMin, int? yearMax,
        int? durationMin, int? durationMax, int? trackNumberMin, int? trackNumberMax,
        string? orderBy, bool orderDesc)
    {
        return new LibrarySearchFilter
        {
            Query = query,
            YearMin = yearMin,
            YearMax = yearMax,
            DurationMinSeconds = durationMin,
            DurationMaxSeconds = durationMax,
            TrackNumberMin = trackNumberMin,
            TrackNumberMax = trackNumberMax,
            OrderBy = ParseSortColumn(orderBy),
            OrderDescending = orderDesc
        };
    }

    /// <summary>
    /// Case-insensitive enum parse; null, empty or unrecognised text falls back to Default rather
    /// than failing the request, and by Enum.TryParse rules a numeric string such as "1" also
    /// parses.
    /// </summary>
    private static LibrarySortColumn ParseSortColumn(string? value) =>
        Enum.TryParse<LibrarySortColumn>(value, ignoreCase: true, out var col) ? col : LibrarySortColumn.Default;

    private static async Task<Results<Ok<MediaFileResponse>, NotFound, UnauthorizedHttpResult>> GetFileById(
        Guid id,
        IMediaLibrary library,
        AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();

        // A null result means no file has this id and becomes a 404.
        var file = await library.GetFileByIdAsync(id);
        if (file is null)
            return TypedResults.NotFound();

        return TypedResults.Ok(MapFileResponse(file));
    }

    private static async Task<Results<Ok<LibraryStatsResponse>, UnauthorizedHttpResult>> GetStats(IMediaLibrary library, AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();

        var stats = await library.GetStatsAsync();
        return TypedResults.Ok(new LibraryStatsResponse
        {
            TotalFiles = stats.TotalFiles,
            TotalArtists = stats.TotalArtists,
            TotalAlbums = stats.TotalAlbums,
            TotalGenres = stats.TotalGenres,
            TotalSizeBytes = stats.TotalSizeBytes,
            TotalDurationSeconds = stats.TotalDurationSeconds
        });
    }

    private static async Task<Results<Ok<LibraryFolderResponse[]>, UnauthorizedHttpResult>> GetFolders(IMediaLibrary library, AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();

        var folders = await library.GetFoldersAsync();
        var results = folders.Select(MapFolderResponse).ToArray();
        return TypedResults.Ok(results);
    }

    private static async Task<Results<Created<LibraryFolderResponse>, Conflict<LibraryFolderConflictResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> AddFolder(
        AddLibraryFolderRequest request,
        IMediaLibrary library,
        AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        // The admin check comes after the auth check, so an unauthenticated caller gets 401, not
        // 403.
        if (auth.RequireAdmin()) return TypedResults.StatusCode(403);
        
        // Blank or whitespace-only paths are rejected before the filesystem is queried.
        if (string.IsNullOrWhiteSpace(request.Path))
            return TypedResults.BadRequest("Path is required");

        // Checks the directory on the server's own filesystem; Directory.Exists also returns false
        // when the path cannot be accessed, and the 400 message echoes the path back.
        if (!Directory.Exists(request.Path))
            return TypedResults.BadRequest($"Directory does not exist: {request.Path}");

        var result = await library.AddFolderAsync(request.Path, request.Recursive, request.WatchEnabled);

        // Only Added yields 201, with a Location header built from the new folder's id; every
        // other outcome is a 409, where AlreadyExists reports "exists" and any other outcome
        // reports "covered", and the folder in the result is returned alongside the reason.
        return result.Outcome switch
        {
            AddFolderOutcome.Added => TypedResults.Created($"/api/library/folders/{result.Folder.Id}", MapFolderResponse(result.Folder)),
            _ => TypedResults.Conflict(new LibraryFolderConflictResponse
            {
                Reason = result.Outcome == AddFolderOutcome.AlreadyExists ? "exists" : "covered",
                Folder = MapFolderResponse(result.Folder)
            })
        };
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> RemoveFolder(Guid id, IMediaLibrary library, AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        if (auth.RequireAdmin()) return TypedResults.StatusCode(403);
        
        // Existence is decided by loading every folder and scanning the list; if no id matches,
        // the request ends with 404 and RemoveFolderAsync is not called.
        var folders = await library.GetFoldersAsync();
        if (folders.All(f => f.Id != id))
            return TypedResults.NotFound();

        await library.RemoveFolderAsync(id);
        return TypedResults.NoContent();
    }

    private static async Task<Results<Accepted<ScanResponse>, NotFound, Conflict<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> ScanFolder(
        Guid id,
        IMediaLibrary library,
        LibraryScanCoordinator coordinator,
        AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        if (auth.RequireAdmin()) return TypedResults.StatusCode(403);
        
        // The folder is looked up so its path can be passed to the coordinator and echoed in the
        // response.
        var folders = await library.GetFoldersAsync();
        var folder = folders.FirstOrDefault(f => f.Id == id);

        if (folder is null)
            return TypedResults.NotFound();

        // A null scan id means the coordinator did not start a scan for this folder, which is
        // reported as 409 instead of 202.
        var scanId = coordinator.StartFolderScan(id, folder.Path);
        if (scanId is null)
            return TypedResults.Conflict("A scan is already running for this folder");

        // StartedUtc is taken here, after the coordinator call returns, so it is the time the
        // request was answered and not a time reported by the coordinator.
        var response = new ScanResponse
        {
            ScanId = scanId.Value,
            FolderId = id,
            FolderPath = folder.Path,
            StartedUtc = DateTime.UtcNow
        };
        return TypedResults.Accepted($"/api/library/scans/{scanId}", response);
    }

    /// <summary>
    /// Synchronous, because it reads no folders and only asks the coordinator to start; the
    /// response leaves FolderId and FolderPath unset.
    /// </summary>
    private static Results<Accepted<ScanResponse>, Conflict<string>, UnauthorizedHttpResult, StatusCodeHttpResult> ScanAll(
        LibraryScanCoordinator coordinator,
        AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        if (auth.RequireAdmin()) return TypedResults.StatusCode(403);
        
        // As with a single folder, a null id means no scan-all was started and becomes 409.
        var scanId = coordinator.StartAllScan();
        if (scanId is null)
            return TypedResults.Conflict("A scan-all is already running");

        var response = new ScanResponse
        {
            ScanId = scanId.Value,
            StartedUtc = DateTime.UtcNow
        };
        return TypedResults.Accepted($"/api/library/scans/{scanId}", response);
    }

    // ── Mapping ──

    private static MediaFileResponse MapFileResponse(Core.Domain.Entities.MediaFile f) => new()
    {
        Id = f.Id,
        Path = f.Path,
        Title = f.Title,
        Artist = f.Artist,
        Album = f.Album,
        Genre = f.Genre,
        Year = f.Year,
        TrackNumber = f.TrackNumber,
        DurationSeconds = f.DurationSeconds,
        SampleRate = f.SampleRate,
        Channels = f.Channels,
        Codec = f.Codec,
        FileSize = f.FileSize
    };

    /// <summary>
    /// Copies the folder entity field by field; LastScanned is passed through as stored.
    /// </summary>
    private static LibraryFolderResponse MapFolderResponse(Core.Domain.Entities.LibraryFolder f) => new()
    {
        Id = f.Id,
        Path = f.Path,
        Recursive = f.Recursive,
        WatchEnabled = f.WatchEnabled,
        LastScanned = f.LastScanned
    };
}
