/*
 * Implements the library service over a MediaDatabase, a MediaScanner and a FolderWatcher.
 * InitializeAsync initializes the database and starts watchers for stored folders that have
 * watching enabled. Adding a folder normalizes the path and returns an existing exact or recursive
 * covering folder instead of inserting; watching starts only after the row is stored. Removing a
 * folder stops its watcher, deletes its indexed files unless a recursive folder still covers them,
 * and then deletes the row. Queries pass straight to the database, and scans run folder by folder
 * through the scanner.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Media.Database;
using OBMENIA.Media.Scanning;

namespace OBMENIA.Media.Services;

/// <summary>
/// Facade over the media database, the file scanner and the folder watcher.
/// </summary>
public sealed class MediaLibrary : IMediaLibrary
{
    // SQLite result code for a UNIQUE/PRIMARY KEY/CHECK constraint violation.
    private const int SqliteConstraintViolation = 19;

    private readonly MediaDatabase _db;
    private readonly MediaScanner _scanner;
    /// <summary>
    /// Tracks watches that StopWatching finds by folder id; it is the only dependency Dispose
    /// releases.
    /// </summary>
    private readonly FolderWatcher _watcher;
    private readonly ILogger<MediaLibrary> _logger;

    public string DatabasePath => _db.DatabasePath;

    public MediaLibrary(
        MediaDatabase db,
        MediaScanner scanner,
        FolderWatcher watcher,
        ILogger<MediaLibrary> logger)
    {
        _db = db;
        _scanner = scanner;
        _watcher = watcher;
        _logger = logger;
    }

    /// <summary>
    /// Opens the database and re-attaches watchers to all stored folders.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _db.InitializeAsync(ct);

        var folders = await _db.GetAllFoldersAsync(ct);
        foreach (var folder in folders)
        {
            if (folder.WatchEnabled)
            {
                _watcher.StartWatching(folder);
            }
        }

        _logger.LogInformation("Media library initialized with {FolderCount} folders", folders.Count);
    }

    public Task<IReadOnlyList<MediaFile>> SearchFilesAsync(
        LibrarySearchFilter filter,
        int offset = 0,
        int limit = 100,
        CancellationToken ct = default)
        => _db.SearchMediaFilesAsync(filter, offset, limit, ct);

    public Task<int> CountFilesAsync(LibrarySearchFilter filter, CancellationToken ct = default)
        => _db.CountMediaFilesAsync(filter, ct);

    public Task<MediaFile?> GetFileByPathAsync(string path, CancellationToken ct = default)
        => _db.GetMediaFileByPathAsync(path, ct);

    public Task<MediaFile?> GetFileByIdAsync(Guid id, CancellationToken ct = default)
        => _db.GetMediaFileByIdAsync(id, ct);

    public Task<LibraryStats> GetStatsAsync(CancellationToken ct = default)
        => _db.GetStatsAsync(ct);

    public Task<IReadOnlyList<LibraryFolder>> GetFoldersAsync(CancellationToken ct = default)
        => _db.GetAllFoldersAsync(ct);

    public async Task<AddFolderResult> AddFolderAsync(
        string path,
        bool recursive,
        bool watchEnabled,
        CancellationToken ct = default)
    {
        // Normalized before any lookup, so the insert and every comparison below use the same form
        // of the path.
        var normalized = LibraryPaths.Normalize(path);

        // For example, with a recursive '/music' registered, adding '/music/rock' returns
        // CoveredByParent with the parent and inserts nothing. A non-recursive parent does not
        // block the add.
        var covered = await FindCoveringFolderAsync(normalized, ct);
        if (covered is not null)
        {
            return covered;
        }

        var folder = new LibraryFolder
        {
            Path = normalized,
            Recursive = recursive,
            WatchEnabled = watchEnabled
        };

        try
        {
            await _db.InsertFolderAsync(folder, ct);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteConstraintViolation)
        {
            // The path is registered under a different spelling (case or separators);
            // report it exactly like a plain duplicate.
            var existing = await FindCoveringFolderAsync(normalized, ct);
            if (existing is null)
            {
                // Rethrown when no matching folder explains the violation, so other constraint
                // failures are not reported as duplicates.
                throw;
            }

            return existing;
        }

        // Watching starts only after the insert succeeds, so a duplicate or failed add never
        // leaves a watcher behind.
        if (watchEnabled)
        {
            _watcher.StartWatching(folder);
        }

        _logger.LogInformation(
            "Added library folder {Path} (recursive={Recursive}, watch={Watch})",
            folder.Path, recursive, watchEnabled);

        return new AddFolderResult(folder, AddFolderOutcome.Added);
    }

    private async Task<AddFolderResult?> FindCoveringFolderAsync(
        string normalizedPath,
        CancellationToken ct)
    {
        // Exact matches are checked before covering parents, so re-adding a registered folder
        // reports AlreadyExists even when a recursive parent also exists.
        var folders = await _db.GetAllFoldersAsync(ct);

        // When several folders qualify, the first one in the order the database returns them is
        // used.
        var exact = folders.FirstOrDefault(f => LibraryPaths.AreSame(f.Path, normalizedPath));
        if (exact is not null)
        {
            _logger.LogInformation("Library folder {Path} is already registered", normalizedPath);
            return new AddFolderResult(exact, AddFolderOutcome.AlreadyExists);
        }

        var covering = folders.FirstOrDefault(
            f => f.Recursive && LibraryPaths.IsUnder(normalizedPath, f.Path));
        if (covering is not null)
        {
            _logger.LogInformation(
                "Library folder {Path} is already covered by {Parent}", normalizedPath, covering.Path);
            return new AddFolderResult(covering, AddFolderOutcome.CoveredByParent);
        }

        return null;
    }

    public async Task RemoveFolderAsync(Guid id, CancellationToken ct = default)
    {
        // An unknown id returns without error or logging.
        var folder = await _db.GetFolderByIdAsync(id, ct);
        if (folder is null)
        {
            return;
        }

        // Stopped first, so the folder is no longer watched while its files and row are removed.
        _watcher.StopWatching(id);

        var remainingFolders = (await _db.GetAllFoldersAsync(ct))
            .Where(f => f.Id != id)
            .ToList();

        // Do not delete files that another registered, recursive folder still covers.
        // The parent's watcher and next scan keep them up to date.
        var coveredByParent = remainingFolders.Any(f =>
            f.Recursive &&
            (LibraryPaths.AreSame(f.Path, folder.Path) || LibraryPaths.IsUnder(folder.Path, f.Path)));

        // The check above also counts a remaining recursive folder with the same path, so removing
        // one of two duplicate entries keeps the files. Otherwise, the remaining folders nested
        // inside this one are passed to the delete call along with it.
        if (!coveredByParent)
        {
            var nestedFolders = remainingFolders
                .Where(f => LibraryPaths.IsUnder(f.Path, folder.Path))
                .ToList();

            await _db.DeleteMediaFilesByFolderAsync(folder, nestedFolders, ct);
        }
        else
        {
            _logger.LogInformation(
                "Keeping files of {Path}: a registered parent folder still covers them", folder.Path);
        }

        // The folder row is deleted in both branches, after any file deletion.
        await _db.DeleteFolderAsync(id, ct);
        _logger.LogInformation("Removed library folder {Path}", folder.Path);
    }

    public async Task ScanFolderAsync(
        Guid id,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Unlike RemoveFolderAsync, an unknown id throws here.
        var folder = await _db.GetFolderByIdAsync(id, ct)
                     ?? throw new InvalidOperationException($"Library folder with ID {id} not found");

        await _scanner.ScanFolderAsync(folder, progress, ct);
    }

    public async Task ScanAllAsync(
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        var folders = await _db.GetAllFoldersAsync(ct);

        foreach (var folder in folders)
        {
            // Folders are scanned one at a time with the same progress reporter; an exception or
            // cancellation skips all remaining folders.
            await _scanner.ScanFolderAsync(folder, progress, ct);
        }
    }

    public void Dispose()
    {
        // The database and scanner are not disposed here.
        _watcher.Dispose();
    }
}
