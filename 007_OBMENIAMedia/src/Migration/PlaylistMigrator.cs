using Microsoft.Extensions.Logging;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Media.Database;

namespace OBMENIA.Media.Migration;

/// <summary>
/// Migrates inline workspace playlists (v1.0 format) to database tables (v2.0 format).
/// </summary>
public sealed class PlaylistMigrator
{
    private readonly MediaDatabase _db;
    private readonly ILogger<PlaylistMigrator> _logger;

    public PlaylistMigrator(MediaDatabase db, ILogger<PlaylistMigrator> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Checks if the workspace has data in the inline Playlists list and migrates it
    /// to the database tables. Call this during application startup after the
    /// database has been initialized.
    /// </summary>
    public async Task<bool> MigrateIfNeededAsync(Workspace workspace, CancellationToken ct = default)
    {
        // Returns false for a non-1.0 workspace, an empty list or a failed playlist, so the caller
        // knows whether the workspace changed and needs saving.
        if (workspace.Version != "1.0" || workspace.Playlists.Count == 0)
            return false;

        _logger.LogInformation(
            "Starting playlist migration from workspace v1.0 → v2.0 ({Count} playlists)",
            workspace.Playlists.Count);

        var migrated = 0;

        foreach (var playlist in workspace.Playlists)
        {
            try
            {
                // Each playlist is migrated on its own, so one failure does not stop the rest.
                await _db.MigratePlaylistAsync(playlist, ct);
                migrated++;
                _logger.LogDebug(
                    "Migrated playlist {Name} ({Id}) with {TrackCount} tracks",
                    playlist.Name, playlist.Id, playlist.Tracks.Count);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to migrate playlist {Name} ({Id})", playlist.Name, playlist.Id);
            }
        }

        // A failed playlist leaves the workspace at 1.0 with its inline list, so it is not lost:
        // the v1.0 restore recreates it, and a later migration skips the playlists already stored.
        if (migrated < workspace.Playlists.Count)
            return false;

        // Clear inline playlist data from workspace model after migration
        workspace.PlaylistIds = workspace.Playlists.Select(p => p.Id).ToList();
        workspace.Playlists = [];

        // Mark workspace as v2.0 so playlists are no longer stored inline
        workspace.Version = "2.0";

        _logger.LogInformation(
            "Playlist migration complete: {Migrated}/{Total} playlists migrated to database",
            migrated, workspace.PlaylistIds.Count);

        return true;
    }
}
