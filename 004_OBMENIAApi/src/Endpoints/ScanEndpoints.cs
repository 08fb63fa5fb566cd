using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Library scans as resources: start one (a folder, or every folder), list the running ones, and
/// cancel one. Scans run in <see cref="LibraryScanCoordinator"/>; progress and completion go out as events.
/// </summary>
public static class ScanEndpoints
{
    public static void MapScanEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/library/scans").WithTags("Library");

        group.MapGet("", ListScans)
            .WithName("ListLibraryScans")
            .WithSummary("List the running library scans")
            .Produces<ScanResponse[]>();

        group.MapGet("{scanId:guid}", GetScan)
            .WithName("GetLibraryScan")
            .WithSummary("Get a running library scan (404 once it finished)")
            .Produces<ScanResponse>()
            .Produces(404);

        group.MapPost("", StartScan)
            .WithName("StartLibraryScan")
            .WithSummary("Start a scan of one folder (folderId) or of every folder (no folderId); non-blocking")
            .Produces<ScanResponse>(202)
            .Produces(403)
            .Produces(404)
            .Produces(409);

        group.MapDelete("{scanId:guid}", CancelScan)
            .WithName("CancelLibraryScan")
            .WithSummary("Cancel a running library scan")
            .Produces(204)
            .Produces(403)
            .Produces(404);
    }

    internal static Results<Ok<ScanResponse[]>, UnauthorizedHttpResult> ListScans(
        LibraryScanCoordinator coordinator, AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        return TypedResults.Ok(coordinator.ActiveScans().Select(ToResponse).ToArray());
    }

    private static Results<Ok<ScanResponse>, NotFound, UnauthorizedHttpResult> GetScan(
        Guid scanId, LibraryScanCoordinator coordinator, AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        var scan = coordinator.ActiveScans().FirstOrDefault(s => s.ScanId == scanId);
        return scan.ScanId == scanId ? TypedResults.Ok(ToResponse(scan)) : TypedResults.NotFound();
    }

    internal static async Task<Results<Accepted<ScanResponse>, NotFound, Conflict<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> StartScan(
        StartScanRequest request, IMediaLibrary library, LibraryScanCoordinator coordinator, AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        if (auth.RequireAdmin()) return TypedResults.StatusCode(403);

        Guid? scanId;
        string? folderPath = null;
        if (request.FolderId is { } folderId)
        {
            var folder = (await library.GetFoldersAsync()).FirstOrDefault(f => f.Id == folderId);
            if (folder is null) return TypedResults.NotFound();
            folderPath = folder.Path;
            scanId = coordinator.StartFolderScan(folderId, folder.Path);
        }
        else
        {
            scanId = coordinator.StartAllScan();
        }

        if (scanId is null) return TypedResults.Conflict("A scan of this kind is already running");

        var response = new ScanResponse
        {
            ScanId = scanId.Value,
            FolderId = request.FolderId,
            FolderPath = folderPath ?? string.Empty,
            StartedUtc = DateTime.UtcNow
        };
        return TypedResults.Accepted($"/api/library/scans/{scanId}", response);
    }

    internal static Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult> CancelScan(
        Guid scanId, LibraryScanCoordinator coordinator, AuthContext auth)
    {
        if (auth.RequireAuth()) return TypedResults.Unauthorized();
        if (auth.RequireAdmin()) return TypedResults.StatusCode(403);
        return coordinator.Cancel(scanId) ? TypedResults.NoContent() : TypedResults.NotFound();
    }

    private static ScanResponse ToResponse(ScanSnapshot s) => new()
    {
        ScanId = s.ScanId,
        FolderId = s.FolderId,
        FolderPath = s.FolderPath ?? string.Empty,
        ScannedFiles = s.ScannedFiles,
        TotalFiles = s.TotalFiles,
        StartedUtc = s.StartedUtc
    };
}
