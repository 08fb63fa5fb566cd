/*
 * Aggregate library counts, total size in bytes and total duration in seconds.
 */
namespace OBMENIA.Api.Contracts;

public sealed record LibraryStatsResponse
{
    public int TotalFiles { get; init; }
    public int TotalArtists { get; init; }
    public int TotalAlbums { get; init; }
    public int TotalGenres { get; init; }
    /// <summary>
    /// Uses long because summed file sizes can exceed the int range.
    /// </summary>
    public long TotalSizeBytes { get; init; }
    public double TotalDurationSeconds { get; init; }
}
