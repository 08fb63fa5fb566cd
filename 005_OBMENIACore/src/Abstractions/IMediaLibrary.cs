/*
 * Contract for a media-file library that exposes a DatabasePath. Folders are added, removed and
 * scanned, and the files found are searched, counted, looked up by path or id, and summarised as
 * stats.
 */
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

public interface IMediaLibrary
{
    string DatabasePath { get; }

    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// offset and limit page the results, and by default return the first 100 matches.
    /// </summary>
    Task<IReadOnlyList<MediaFile>> SearchFilesAsync(LibrarySearchFilter filter, int offset = 0,
        int limit = 100, CancellationToken ct = default);

    /// <summary>
    /// Takes the same filter as the search, so a caller can work out page totals.
    /// </summary>
    Task<int> CountFilesAsync(LibrarySearchFilter filter, CancellationToken ct = default);

    Task<MediaFile?> GetFileByPathAsync(string path, CancellationToken ct = default);
    Task<MediaFile?> GetFileByIdAsync(Guid id, CancellationToken ct = default);

    Task<LibraryStats> GetStatsAsync(CancellationToken ct = default);

    Task<IReadOnlyList<LibraryFolder>> GetFoldersAsync(CancellationToken ct = default);
    Task<AddFolderResult> AddFolderAsync(string path, bool recursive, bool watchEnabled,
        CancellationToken ct = default);
    Task RemoveFolderAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Progress reporting is optional and defaults to null.
    /// </summary>
    Task ScanFolderAsync(Guid id, IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default);
    Task ScanAllAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
}
