using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Media.Database;

namespace OBMENIA.Media.Services;

/// <summary>
/// Creates or syncs playlists from the library files OBMENIA has already scanned under a folder.
/// </summary>
public sealed class BulkPlaylistImporter
{
    private readonly MediaDatabase db;
    private readonly IPlaylistManager playlists;
    private readonly IEventPublisher events;
    private readonly ILogger<BulkPlaylistImporter> logger;

    public BulkPlaylistImporter(
        MediaDatabase db,
        IPlaylistManager playlists,
        IEventPublisher events,
        ILogger<BulkPlaylistImporter> logger)
    {
        this.db = db;
        this.playlists = playlists;
        this.events = events;
        this.logger = logger;
    }

    /// <summary> Creates or syncs playlists from scanned folder contents. </summary>
    public async Task<BulkImportResult> ImportAsync(
        string rootPath,
        BulkImportMode mode = BulkImportMode.PerSubfolder,
        string? playlistName = null,
        CancellationToken ct = default)
    {
        // Everything below compares paths as text, so the root must be in the same normalized form
        // as stored file paths.
        string normalizedRoot = LibraryPaths.Normalize(rootPath);

        var filesUnderRoot = await db.GetMediaFilesUnderPathAsync(normalizedRoot, ct);

        var groups = BuildGroups(mode, normalizedRoot, filesUnderRoot, playlistName);

        var existingPlaylists = await playlists.GetAllAsync(false, ct);
        // Duplicate playlists with the same source path collapse to the first one; only that one
        // is synced.
        var existingBySource = existingPlaylists
            .Where(p => !string.IsNullOrEmpty(p.SourcePath))
            .GroupBy(p => p.SourcePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        int created = 0;
        int synced = 0;
        int tracksAdded = 0;
        int tracksRemoved = 0;

        foreach (var group in groups)
        {
            // Checked between groups only; groups already created or synced stay in place after
            // cancellation.
            ct.ThrowIfCancellationRequested();

            if (existingBySource.TryGetValue(group.SourcePath, out var existing))
            {
                var (added, removed) = await SyncAsync(existing, group.SourcePath, group.Files, ct);
                synced++;
                tracksAdded += added;
                tracksRemoved += removed;
            }
            else
            {
                int added = await CreateAsync(group.SourcePath, group.Name, group.Files, ct);
                created++;
                tracksAdded += added;
            }
        }

        logger.LogInformation(
            "Bulk import from {Root} ({Mode}): {Folders} playlist(s), {Created} created, {Synced} synced, +{Added}/-{Removed} tracks",
            normalizedRoot, mode, groups.Count, created, synced, tracksAdded, tracksRemoved);

        // Guid.Empty signals a change not tied to one playlist; no event is published when a run
        // only re-synced without changes.
        if (created > 0 || tracksAdded > 0 || tracksRemoved > 0)
            await events.PublishAsync(new PlaylistChangedEvent { PlaylistId = Guid.Empty });

        return new BulkImportResult(groups.Count, created, synced, tracksAdded, tracksRemoved);
    }

    /// <summary>
    /// Turns scanned files into one-or-more playlist groups depending on <paramref name="mode"/>.
    /// </summary>
    private static List<PlaylistGroup> BuildGroups(
        BulkImportMode mode,
        string normalizedRoot,
        IReadOnlyList<MediaFile> files,
        string? playlistName)
    {
        // Without a name, a bare root such as "C:\" gives an empty file name, so the playlist name
        // is empty.
        string rootName = !string.IsNullOrWhiteSpace(playlistName)
            ? playlistName.Trim()
            : Path.GetFileName(normalizedRoot);

        switch (mode)
        {
            case BulkImportMode.SingleRecursive:
                if (files.Count == 0) return new List<PlaylistGroup>();
                return new List<PlaylistGroup>
                {
                    new(normalizedRoot, rootName, files.ToList()),
                };

            case BulkImportMode.SingleTopLevel:
                var directFiles = files
                    .Where(f => string.Equals(Path.GetDirectoryName(f.Path), normalizedRoot, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (directFiles.Count == 0) return new List<PlaylistGroup>();
                return new List<PlaylistGroup> { new(normalizedRoot, rootName, directFiles) };

            case BulkImportMode.PerSubfolder:
            default:
                var rawGroups = files
                    .GroupBy(f => Path.GetDirectoryName(f.Path) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Where(g => !string.IsNullOrEmpty(g.Key))
                    .ToList();

                var subGroups = rawGroups
                    .Where(g => !string.Equals(g.Key, normalizedRoot, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Root-level files get their own playlist only when no subfolder holds files;
                // otherwise they are left out, e.g. root with a.mp3 and sub\b.mp3 yields just
                // "sub".
                var selected = subGroups.Count > 0 ? subGroups : rawGroups;

                return selected
                    .Select(g => new PlaylistGroup(g.Key, Path.GetFileName(g.Key), g.ToList()))
                    .ToList();
        }
    }

    private async Task<int> CreateAsync(string sourcePath, string name, List<MediaFile> mediaFiles, CancellationToken ct)
    {
        var playlist = new Playlist(Guid.NewGuid(), name) { SourcePath = sourcePath };
        await playlists.CreateAsync(playlist, ct);

        var tracks = mediaFiles.Select(MapToTrack).ToList();
        await playlists.AddTracksAsync(playlist.Id, tracks, ct);
        return tracks.Count;
    }

    private async Task<(int added, int removed)> SyncAsync(Playlist existing, string folderPath, List<MediaFile> mediaFiles, CancellationToken ct)
    {
        // Reloads to get current tracks; falls back to the listed copy if the reload returns null.
        var fresh = await playlists.GetByIdAsync(existing.Id, ct) ?? existing;

        var currentPaths = fresh.Tracks.Select(t => t.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var desiredPaths = mediaFiles.Select(m => m.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        string folderPrefix = folderPath + Path.DirectorySeparatorChar;
        // Only tracks inside this folder, directly or deeper, are candidates for removal; tracks
        // added from elsewhere are kept even when not in the scan.
        var toRemoveIds = fresh.Tracks
            .Where(t => (string.Equals(Path.GetDirectoryName(t.Path), folderPath, StringComparison.OrdinalIgnoreCase)
                       || t.Path.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                       && !desiredPaths.Contains(t.Path))
            .Select(t => t.Id)
            .ToList();
        if (toRemoveIds.Count > 0)
            await playlists.RemoveTracksAsync(fresh.Id, toRemoveIds, ct);

        // Comparison is by path, ignoring case, so re-running an import adds nothing for files
        // already present.
        var toAdd = mediaFiles
            .Where(m => !currentPaths.Contains(m.Path))
            .Select(MapToTrack)
            .ToList();
        if (toAdd.Count > 0)
            await playlists.AddTracksAsync(fresh.Id, toAdd, ct);

        return (toAdd.Count, toRemoveIds.Count);
    }

    private static Track MapToTrack(MediaFile mf) =>
        new Track(Guid.NewGuid(), mf.Path, string.IsNullOrEmpty(mf.Title) ? Path.GetFileNameWithoutExtension(mf.Path) : mf.Title)
        {
            Artist = mf.Artist,
            Album = mf.Album,
            Duration = new Duration(mf.DurationSeconds),
        };

    private sealed record PlaylistGroup(string SourcePath, string Name, List<MediaFile> Files);
}

/// <summary>
/// How to split scanned folder contents into playlists.
/// <list type="bullet">
///   <item><description><see cref="PerSubfolder"/> — one playlist per folder that directly holds files (prefers subfolders over root).</description></item>
///   <item><description><see cref="SingleRecursive"/> — one playlist containing all files under the path, recursively.</description></item>
///   <item><description><see cref="SingleTopLevel"/> — one playlist containing only files directly in the folder (no subfolders).</description></item>
/// </list>
/// </summary>
public enum BulkImportMode
{
    /// <summary> One playlist per folder that directly holds files; prefers subfolders over root. </summary>
    PerSubfolder,

    /// <summary> One playlist containing all files under the root, recursively, named after the root folder (or an explicit name). </summary>
    SingleRecursive,

    /// <summary> One playlist containing only files directly in the root (no subfolders), named after the root folder (or an explicit name). </summary>
    SingleTopLevel
}

/// <summary>
/// Outcome summary from a bulk import operation.
/// </summary>
public sealed record BulkImportResult(
    int FoldersFound,
    int PlaylistsCreated,
    int PlaylistsSynced,
    int TracksAdded,
    int TracksRemoved);
