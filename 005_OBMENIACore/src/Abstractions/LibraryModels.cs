/*
 * Plain data shapes for a library: a search filter with optional bounds and sort settings,
 * aggregate totals, the outcome of adding a folder, and a snapshot of scan progress.
 */
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

public sealed record LibrarySearchFilter
{
    /// <summary>
    /// Every bound is nullable, so a filter can leave any range open on either side.
    /// </summary>
    public string? Query { get; init; }
    public int? YearMin { get; init; }
    public int? YearMax { get; init; }
    public int? DurationMinSeconds { get; init; }
    public int? DurationMaxSeconds { get; init; }
    public int? TrackNumberMin { get; init; }
    public int? TrackNumberMax { get; init; }
    /// <summary>
    /// Sorting defaults to LibrarySortColumn.Default in ascending order, because OrderDescending
    /// defaults to false.
    /// </summary>
    public LibrarySortColumn OrderBy { get; init; } = LibrarySortColumn.Default;
    public bool OrderDescending { get; init; }
}

public sealed class LibraryStats
{
    public int TotalFiles { get; init; }
    public int TotalArtists { get; init; }
    public int TotalAlbums { get; init; }
    public int TotalGenres { get; init; }
    /// <summary>
    /// Size is a long so totals can exceed the int range; duration is fractional seconds.
    /// </summary>
    public long TotalSizeBytes { get; init; }
    public double TotalDurationSeconds { get; init; }
}

/// <summary>
/// Pairs a nullable folder with the outcome of the add attempt.
/// </summary>
public sealed record AddFolderResult(LibraryFolder? Folder, AddFolderOutcome Outcome);

public enum AddFolderOutcome
{
    Added,
    AlreadyExists,
    CoveredByParent
}

/// <summary>
/// Init-only, so each progress report is a new snapshot.
/// </summary>
public sealed class ScanProgress
{
    public int ScannedFiles { get; init; }
    public int TotalFiles { get; init; }
    public int NewFiles { get; init; }
    public int UpdatedFiles { get; init; }
    public int RemovedFiles { get; init; }
    public string? CurrentFile { get; init; }
    public bool IsComplete { get; init; }
}
