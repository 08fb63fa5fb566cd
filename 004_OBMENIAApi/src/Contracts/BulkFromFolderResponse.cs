/*
 * Init-only record of counters reporting the result of a bulk folder run; any count left unset
 * stays zero.
 */
namespace OBMENIA.Api.Contracts;

public sealed record BulkFromFolderResponse
{
    public int FoldersFound     { get; init; }
    public int PlaylistsCreated { get; init; }
    public int PlaylistsSynced  { get; init; }
    public int TracksAdded      { get; init; }
    public int TracksRemoved    { get; init; }
}
