/*
 * Keeps all playlists in an in-memory dictionary loaded from MediaDatabase and serves every read
 * from it. Each change is applied to the cached Playlist object and written to the database
 * through explicit calls. InitializeAsync must complete first, because every other public method
 * calls EnsureInitialized and throws until the cache is loaded. Track edits, mode switches and
 * reorders keep CurrentIndex on the same track. In Shuffle mode CurrentIndex is a slot in
 * ShuffleOrder, and otherwise it is a track position. Missing durations are read through
 * ManagedBass decode streams, and transient playlists bound to a player id can be created, forked,
 * promoted or deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ManagedBass;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Utils;
using OBMENIA.Media.Database;

namespace OBMENIA.Media.Managers;

public sealed class SqlitePlaylistManager : IPlaylistManager
{
    private readonly MediaDatabase _db;
    private readonly ILogger<SqlitePlaylistManager> _logger;
    /// <summary>
    /// Keyed by playlist Id and holding the same instances that callers receive, so edits made to a
    /// returned Playlist are edits to the cache.
    /// </summary>
    private readonly Dictionary<Guid, Playlist> _cache = new();
    /// <summary>
    /// Guards _cache only. No locked region contains an await, so all database work runs outside
    /// the lock.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Set only after InitializeAsync has filled the cache, and checked by EnsureInitialized.
    /// </summary>
    private bool _initialized;

    public SqlitePlaylistManager(MediaDatabase db, ILogger<SqlitePlaylistManager> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The database read finishes before the lock is taken, so the swap into the cache below
        // happens as one locked step.
        var playlists = await _db.GetAllPlaylistsAsync(ct);
        using (_lock.EnterScope())
        {
            // Calling InitializeAsync again discards every cached instance and reloads from the
            // database.
            _cache.Clear();
            foreach (var playlist in playlists)
            {
                _cache[playlist.Id] = playlist;
            }
            _initialized = true;
        }

        _logger.LogInformation("Loaded {Count} playlists from database", playlists.Count);
    }

    public Task<IReadOnlyList<Playlist>> GetAllAsync(bool includeTransient = false, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        using (_lock.EnterScope())
        {
            // The query runs inside the lock. ToList hands back a new list, but its elements are
            // the cached playlists themselves.
            IEnumerable<Playlist> query = _cache.Values;
            if (!includeTransient)
            {
                query = query.Where(p => !p.IsTransient);
            }
            return Task.FromResult<IReadOnlyList<Playlist>>(query.ToList());
        }
    }

    public Task<Playlist?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        using (_lock.EnterScope())
        {
            // An unknown id leaves playlist null, which is returned as a null result rather than
            // an exception.
            _cache.TryGetValue(id, out var playlist);
            return Task.FromResult(playlist);
        }
    }

    public async Task<Playlist> CreateAsync(Playlist playlist, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        
        // 1. Persist to database first
        await _db.InsertPlaylistAsync(playlist, cancellationToken);
        
        // 2. Update in-memory cache
        using (_lock.EnterScope())
        {
            // The duplicate-Id check runs only after the database insert has completed.
            if (_cache.ContainsKey(playlist.Id))
            {
                throw new InvalidOperationException($"Playlist with ID {playlist.Id} already exists");
            }
            _cache[playlist.Id] = playlist;
        }

        _logger.LogInformation("Created playlist {Name} ({Id}) with {TrackCount} tracks",
            playlist.Name, playlist.Id, playlist.Tracks.Count);
        return playlist;
    }

    public async Task UpdateAsync(Playlist playlist, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        
        // 1. Persist to database first (source of truth)
        await _db.UpdatePlaylistMetadataAsync(
            playlist.Id,
            playlist.Name,
            playlist.Mode,
            playlist.CurrentIndex,
            playlist.ShuffleOrder,
            playlist.SourcePath,
            playlist.IsFavorite,
            playlist.IsTransient,
            playlist.OwnerPlayerId,
            cancellationToken);

        // Update tracks
        await _db.ReplacePlaylistTracksAsync(playlist.Id, playlist.Tracks, cancellationToken);

        // 2. Update in-memory cache
        using (_lock.EnterScope())
        {
            // The existence check runs after both database writes. The given instance then
            // replaces the cached one, so later reads return the caller's object.
            if (!_cache.ContainsKey(playlist.Id))
            {
                throw new InvalidOperationException($"Playlist with ID {playlist.Id} not found");
            }
            _cache[playlist.Id] = playlist;
        }

        _logger.LogDebug("Updated playlist {Id}", playlist.Id);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        
        // The database delete comes first. A cache miss afterwards throws even though the delete
        // call has already run.
        await _db.DeletePlaylistAsync(id, cancellationToken);
        using (_lock.EnterScope())
        {
            if (!_cache.Remove(id))
            {
                throw new InvalidOperationException($"Playlist with ID {id} not found");
            }
        }
        _logger.LogInformation("Deleted playlist {Id}", id);
    }

    public async Task AddTracksAsync(Guid id, IEnumerable<Track> tracks, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        // 1. Resolve durations before adding
        var trackList = tracks.ToList();
        // An empty input returns before any duration lookup, cache access or database call.
        if (trackList.Count == 0)
        {
            return;
        }

        // Fills in durations on the caller's Track objects before they are added, so the cached
        // and persisted tracks carry the resolved values.
        UpdateTrackDurations(trackList);

        Playlist playlist;

        // 2. Identify what changes and update in-memory domain state first
        using (_lock.EnterScope())
        {
            if (!_cache.TryGetValue(id, out playlist!))
            {
                throw new InvalidOperationException($"Playlist with ID {id} not found");
            }

            // Resolved before the list changes, since CurrentIndex means a shuffle slot in
            // Shuffle mode and a track position otherwise, and either meaning can shift once
            // tracks are added.
            var currentTrack = ResolveCurrentTrack(playlist);

            // Update domain state IN MEMORY first
            playlist.Tracks.AddRange(trackList);

            // Patch shuffle order or current index if needed
            if (playlist.Mode == PlaybackMode.Shuffle)
            {
                // Every track, old and new, gets a fresh random shuffle position, so the whole
                // play order changes whenever tracks are added in Shuffle mode.
                var rng = new Random();
                playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                    .OrderBy(_ => rng.Next())
                    .ToList();

                if (currentTrack != null)
                {
                    // Looked up by reference, so the current track is found again after the
                    // shuffle. For example, tracks A,B,C with current B plus added D, and a new
                    // ShuffleOrder of [3,1,0,2], give B at position 1 and CurrentIndex 1.
                    int actualTrackIndex = playlist.Tracks.IndexOf(currentTrack);
                    playlist.CurrentIndex = playlist.ShuffleOrder.IndexOf(actualTrackIndex);
                }
                else if (playlist.CurrentIndex == -1 && playlist.Tracks.Count > 0)
                {
                    playlist.CurrentIndex = 0;
                }
            }
        }

        // 3. Persist the tracks and metadata to DB
        await _db.InsertPlaylistTracksAsync(id, trackList, playlist.Tracks.Count - trackList.Count, cancellationToken);
        await PersistMetadataAsync(playlist, cancellationToken);

        _logger.LogInformation("Added {Count} tracks to playlist {Id}", trackList.Count, id);
    }

    public async Task RemoveTracksAsync(Guid id, IEnumerable<Guid> trackIds, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        // Duplicate ids collapse in the set, and an empty set returns before any work is done.
        var idsToRemove = trackIds.ToHashSet();
        if (idsToRemove.Count == 0) return;

        Playlist playlist;
        int removedCount;

        // 1. Update Domain State in Memory
        using (_lock.EnterScope())
        {
            if (!_cache.TryGetValue(id, out playlist!))
            {
                throw new InvalidOperationException($"Playlist with ID {id} not found");
            }

            // Resolved before RemoveAll shifts positions, so the current track can be found again
            // by reference afterwards.
            var currentTrack = ResolveCurrentTrack(playlist);

            // When nothing matches, removedCount is 0 and the playlist is left as it was, but the
            // database calls below still run.
            removedCount = playlist.Tracks.RemoveAll(t => idsToRemove.Contains(t.Id));
            if (removedCount > 0)
            {
                // Patch shuffle and index cleanly
                if (playlist.Mode == PlaybackMode.Shuffle)
                {
                    var rng = new Random();
                    playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                        .OrderBy(_ => rng.Next())
                        .ToList();

                    // If the current track survives, its new position is mapped back to a shuffle
                    // slot. If it was removed, playback restarts at slot 0, or -1 when the list is
                    // now empty.
                    if (currentTrack != null && !idsToRemove.Contains(currentTrack.Id))
                    {
                        int actualTrackIndex = playlist.Tracks.IndexOf(currentTrack);
                        playlist.CurrentIndex = playlist.ShuffleOrder.IndexOf(actualTrackIndex);
                    }
                    else
                    {
                        playlist.CurrentIndex = playlist.Tracks.Count > 0 ? 0 : -1;
                    }
                }
                else
                {
                    // Outside Shuffle, any stored shuffle order is dropped.
                    playlist.ShuffleOrder = null;
                    // Outside Shuffle the index is a plain track position, so a surviving
                    // current track is found by reference after RemoveAll has shifted the later
                    // entries down.
                    if (currentTrack != null && !idsToRemove.Contains(currentTrack.Id))
                    {
                        playlist.CurrentIndex = playlist.Tracks.IndexOf(currentTrack);
                    }
                    else if (playlist.Tracks.Count == 0)
                    {
                        playlist.CurrentIndex = -1;
                    }
                    else
                    {
                        // A removed current track keeps its numeric index when that index is still
                        // in range, so it now names the track that followed it. For example,
                        // removing position 4 of 5 leaves 4 tracks, so the index wraps to 0.
                        if (playlist.CurrentIndex >= playlist.Tracks.Count)
                        {
                            playlist.CurrentIndex = 0;
                        }
                    }
                }
            }
        }

        // 2. Execute persistence to DB (explicit, no event listeners)
        await _db.DeletePlaylistTracksAsync(id, idsToRemove, cancellationToken);
        
        // Rewrite indexes in DB for remaining items
        await _db.ReplacePlaylistTracksAsync(id, playlist.Tracks, cancellationToken);
        await PersistMetadataAsync(playlist, cancellationToken);

        _logger.LogInformation("Removed tracks from playlist {Id}. New index: {Index}", id, playlist.CurrentIndex);
    }

    public async Task ReorderTracksAsync(Guid id, IEnumerable<int> newOrder, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        Playlist playlist;

        // 1. Update Domain State In-Memory
        using (_lock.EnterScope())
        {
            if (!_cache.TryGetValue(id, out playlist!))
            {
                throw new InvalidOperationException($"Playlist with ID {id} not found");
            }

            // Each entry is an old position. New position i receives the old Tracks[orderList[i]],
            // so [2,0,1] turns A,B,C into C,A,B.
            var orderList = newOrder.ToList();
            // The count is the only check made here. An entry outside 0..Count-1 throws from the
            // list indexer before any state has changed.
            if (orderList.Count != playlist.Tracks.Count)
            {
                throw new InvalidOperationException("New order must have same count as tracks");
            }

            // The current track is remembered by Id rather than by reference. In Shuffle mode
            // CurrentIndex is a shuffle slot, so it is resolved through ShuffleOrder, which is
            // rebuilt after the reorder.
            Guid? currentTrackId = ResolveCurrentTrack(playlist)?.Id;

            // Apply order to domain state first
            var reordered = orderList.Select(index => playlist.Tracks[index]).ToList();
            playlist.Tracks.Clear();
            playlist.Tracks.AddRange(reordered);

            if (currentTrackId != null)
            {
                // CurrentIndex temporarily holds the track's new plain position. In Shuffle mode
                // it is converted to a slot below.
                playlist.CurrentIndex = playlist.Tracks.FindIndex(t => t.Id == currentTrackId);
            }

            // A Shuffle playlist without a ShuffleOrder is read by plain position, so it keeps the
            // position set above and is not reshuffled.
            if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null)
            {
                var rng = new Random();
                playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                    .OrderBy(_ => rng.Next())
                    .ToList();

                if (currentTrackId != null && playlist.CurrentIndex >= 0)
                {
                    // Maps the plain position to its slot in the new order. For example, position
                    // 0 with ShuffleOrder [1,0,2] becomes CurrentIndex 1.
                    playlist.CurrentIndex = playlist.ShuffleOrder.IndexOf(playlist.CurrentIndex);
                }
            }
        }

        // 2. Persist new ordering to database
        await _db.ReplacePlaylistTracksAsync(id, playlist.Tracks, cancellationToken);
        await PersistMetadataAsync(playlist, cancellationToken);
        
        _logger.LogDebug("Reordered tracks in playlist {Id}. New CurrentIndex: {Index}", id, playlist.CurrentIndex);
    }

    public async Task SetModeAsync(Guid id, PlaybackMode mode, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        Playlist playlist;

        // Update Domain State In-Memory first
        using (_lock.EnterScope())
        {
            if (!_cache.TryGetValue(id, out playlist!))
            {
                throw new InvalidOperationException($"Playlist with ID {id} not found");
            }

            // The track position is taken while the old mode still decides how CurrentIndex is
            // read: a shuffle slot in Shuffle, a track position otherwise.
            var currentActualIndex = -1;
            // Stays -1 when the index is unset or out of range, and then CurrentIndex is left
            // unchanged whichever mode is set.
            if (playlist.CurrentIndex >= 0)
            {
                if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null && playlist.CurrentIndex < playlist.ShuffleOrder.Count)
                {
                    // For example, ShuffleOrder [2,0,1] with CurrentIndex 0 gives track position
                    // 2.
                    currentActualIndex = playlist.ShuffleOrder[playlist.CurrentIndex];
                }
                else if (playlist.CurrentIndex < playlist.Tracks.Count)
                {
                    currentActualIndex = playlist.CurrentIndex;
                }
            }

            // Leaving Shuffle does not clear ShuffleOrder, but ResolveCurrentTrack only reads it
            // in Shuffle mode.
            playlist.Mode = mode;
            
            // Switching to Shuffle, including from Shuffle, builds a fresh permutation. On an
            // empty playlist it only changes the mode.
            if (mode == PlaybackMode.Shuffle && playlist.Tracks.Count > 0)
            {
                var rng = new Random();
                playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                    .OrderBy(_ => rng.Next())
                    .ToList();

                if (currentActualIndex != -1)
                {
                    int newShuffleIdx = playlist.ShuffleOrder.IndexOf(currentActualIndex);
                    if (newShuffleIdx != -1)
                    {
                        playlist.CurrentIndex = newShuffleIdx;
                    }
                }
            }
            else if (mode != PlaybackMode.Shuffle && currentActualIndex != -1)
            {
                // Leaving Shuffle turns the slot back into a plain position. In the example above,
                // CurrentIndex becomes 2.
                playlist.CurrentIndex = currentActualIndex;
            }
        }

        // Persist to DB
        await PersistMetadataAsync(playlist, cancellationToken);

        _logger.LogInformation("Set playback mode to {Mode} for playlist {Id}. Index: {Index}", mode, id, playlist.CurrentIndex);
    }

    public async Task<Playlist> ImportAsync(string filePath, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        Playlist playlist;
        try
        {
            // Parse errors are logged and rethrown, so no duration lookup, cache change or
            // database write happens for a bad file.
            playlist = PlaylistParser.ParsePlaylist(filePath);
            playlist.SourcePath = filePath;
            _logger.LogInformation("Imported playlist from {Path}: {Name} with {TrackCount} tracks",
                filePath, playlist.Name, playlist.Tracks.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import playlist from {Path}", filePath);
            throw;
        }

        UpdateTrackDurations(playlist.Tracks);

        // Re-sync: if a saved playlist already points at this file, update it in-place
        // (name, tracks) rather than creating a duplicate entry.
        var normalized = NormalizePath(filePath);
        Playlist? existing;
        using (_lock.EnterScope())
        {
            // Only non-transient playlists with a source path take part. Paths are compared after
            // normalizing and without regard to case, and the first match wins.
            existing = _cache.Values.FirstOrDefault(p =>
                !p.IsTransient &&
                !string.IsNullOrEmpty(p.SourcePath) &&
                NormalizePath(p.SourcePath!).Equals(normalized, StringComparison.OrdinalIgnoreCase));
        }

        if (existing != null)
        {
            // The existing playlist keeps its Id, Mode and flags. The parsed Playlist object is
            // discarded, and its tracks move over to the existing one.
            existing.Name = playlist.Name;
            existing.Tracks.Clear();
            existing.Tracks.AddRange(playlist.Tracks);
            existing.CurrentIndex = existing.Tracks.Count > 0 ? 0 : -1;
            // With ShuffleOrder cleared, a playlist still in Shuffle mode is read by plain
            // position until its order is rebuilt.
            existing.ShuffleOrder = null;
            await _db.ReplacePlaylistTracksAsync(existing.Id, existing.Tracks, cancellationToken);
            await PersistMetadataAsync(existing, cancellationToken);
            _logger.LogInformation("Re-synced existing playlist {Id} from {Path} ({TrackCount} tracks)",
                existing.Id, filePath, existing.Tracks.Count);
            return existing;
        }

        // A new import is written to the database before it enters the cache, and no duplicate-Id
        // check is made here.
        await _db.InsertPlaylistAsync(playlist, cancellationToken);
        using (_lock.EnterScope())
        {
            _cache[playlist.Id] = playlist;
        }

        return playlist;
    }

    private static string NormalizePath(string path)
    {
        // Path.GetFullPath resolves relative paths against the process's current directory. Any
        // exception it throws falls back to the unchanged input, so the comparison still runs.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    public async Task ExportAsync(Guid id, string filePath, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        Playlist playlist;
        using (_lock.EnterScope())
        {
            if (!_cache.TryGetValue(id, out playlist!))
            {
                throw new InvalidOperationException($"Playlist with ID {id} not found");
            }
        }

        try
        {
            // The extension test ignores case, so ".PLS" also writes PLS. Every other extension,
            // including none, writes M3U.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (extension == ".pls")
            {
                PlaylistParser.SaveAsPLS(playlist, filePath);
            }
            else
            {
                PlaylistParser.SaveAsM3U(playlist, filePath);
            }
            
            // SourcePath changes only after the save succeeds, and it is persisted below. Later
            // imports of the same file therefore re-sync this playlist.
            playlist.SourcePath = filePath;
            _logger.LogInformation("Exported playlist {Id} to {Path}", id, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export playlist {Id} to {Path}", id, filePath);
            throw;
        }

        await PersistMetadataAsync(playlist, cancellationToken);
    }

    // --- Ephemeral player-only management ---

    public async Task<Playlist> GetOrCreateTransientAsync(Guid ownerPlayerId, string playerName, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        using (_lock.EnterScope())
        {
            // The first transient owned by this player is reused. Otherwise a new one is created
            // outside the lock through CreateAsync, which writes it to the database and to the
            // cache.
            var existing = _cache.Values.FirstOrDefault(p => p.IsTransient && p.OwnerPlayerId == ownerPlayerId);
            if (existing != null) return existing;
        }
        var transient = new Playlist(Guid.NewGuid(), $"{playerName} Playlist")
        {
            IsTransient = true,
            OwnerPlayerId = ownerPlayerId
        };
        await CreateAsync(transient, cancellationToken);
        return transient;
    }

    public async Task<Playlist> ForkToTransientAsync(Guid ownerPlayerId, string playerName, Guid sourcePlaylistId, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        var source = await GetByIdAsync(sourcePlaylistId, cancellationToken) ?? throw new InvalidOperationException($"Source playlist {sourcePlaylistId} not found");
        // May return a transient that already has tracks, which is why its list is cleared before
        // copying.
        var transient = await GetOrCreateTransientAsync(ownerPlayerId, playerName, cancellationToken);

        // Copy tracks from source into transient as new track instances
        transient.Tracks.Clear();
        // Each Track is a new object copying path, title, artist, album, duration and stream flag.
        // Any other property keeps whatever the Track constructor gives it, so the source
        // playlist's tracks are not shared.
        foreach (var track in source.Tracks)
            transient.Tracks.Add(new Track
            {
                Path = track.Path,
                Title = track.Title,
                Artist = track.Artist,
                Album = track.Album,
                Duration = track.Duration,
                IsStream = track.IsStream
            });

        // Only the mode is copied. With ShuffleOrder null, a Shuffle-mode copy is read by plain
        // position starting at track 0.
        transient.Mode = source.Mode;
        transient.CurrentIndex = transient.Tracks.Count > 0 ? 0 : -1;
        transient.ShuffleOrder = null;

        // Persist tracks explicitly since CreateAsync only persisted the empty shell
        await _db.ReplacePlaylistTracksAsync(transient.Id, transient.Tracks, cancellationToken);
        await PersistMetadataAsync(transient, cancellationToken);
        // Reasserts the same instance in the cache after the writes.
        using (_lock.EnterScope()) { _cache[transient.Id] = transient; }

        _logger.LogInformation("Forked saved playlist {Source} into transient {Transient} for player {Player}",
            sourcePlaylistId, transient.Id, ownerPlayerId);

        return transient;
    }

    public async Task<Playlist> PromoteTransientAsync(Guid transientId, string? newName = null, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        var playlist = await GetByIdAsync(transientId, cancellationToken) ?? throw new InvalidOperationException($"Playlist {transientId} not found");

        // Clearing the flag and owner makes the playlist visible to GetAllAsync's default filter
        // and to import re-sync. It also stops DeleteOwnedTransientAsync from matching it.
        playlist.IsTransient = false;
        playlist.OwnerPlayerId = null;
        // A blank or whitespace-only name keeps the current name, and any other name is trimmed.
        if (!string.IsNullOrWhiteSpace(newName))
            playlist.Name = newName.Trim();

        await PersistMetadataAsync(playlist, cancellationToken);
        using (_lock.EnterScope()) { _cache[playlist.Id] = playlist; }

        _logger.LogInformation("Promoted transient playlist {Id} to library playlist '{Name}'", playlist.Id, playlist.Name);
        return playlist;
    }

    public async Task DeleteOwnedTransientAsync(Guid ownerPlayerId, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();

        List<Guid> transientIds;
        using (_lock.EnterScope())
        {
            // Ids are collected under the lock, and each DeleteAsync call then takes the lock
            // itself around its own database delete.
            transientIds = _cache.Values
                .Where(p => p.IsTransient && p.OwnerPlayerId == ownerPlayerId)
                .Select(p => p.Id)
                .ToList();
        }

        foreach (var id in transientIds)
        {
            await DeleteAsync(id, cancellationToken);
        }
    }

    /// <summary>
    /// Returns null when the index is negative or out of range; a Shuffle playlist with no
    /// ShuffleOrder is read by plain position.
    /// </summary>
    private static Track? ResolveCurrentTrack(Playlist playlist)
    {
        // An index of -1 or any other negative value means no current track.
        if (playlist.CurrentIndex < 0)
        {
            return null;
        }

        if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null)
        {
            // A slot beyond ShuffleOrder, or a stored position beyond Tracks, resolves to null
            // rather than throwing.
            if (playlist.CurrentIndex < playlist.ShuffleOrder.Count)
            {
                var actualIndex = playlist.ShuffleOrder[playlist.CurrentIndex];
                if (actualIndex >= 0 && actualIndex < playlist.Tracks.Count)
                {
                    return playlist.Tracks[actualIndex];
                }
            }
        }
        else if (playlist.CurrentIndex < playlist.Tracks.Count)
        {
            return playlist.Tracks[playlist.CurrentIndex];
        }

        return null;
    }
    
    private async Task PersistMetadataAsync(Playlist playlist, CancellationToken ct)
    {
        // Writes the same metadata fields as UpdateAsync, leaving the track rows untouched.
        // Callers that change tracks write them separately first.
        await _db.UpdatePlaylistMetadataAsync(
            playlist.Id,
            playlist.Name,
            playlist.Mode,
            playlist.CurrentIndex,
            playlist.ShuffleOrder,
            playlist.SourcePath,
            playlist.IsFavorite,
            playlist.IsTransient,
            playlist.OwnerPlayerId,
            ct);
    }

    private void UpdateTrackDurations(IEnumerable<Track> tracks)
    {
        // Use device 0 (No Sound) as a lightweight "handle factory"
        var oldDevice = Bass.CurrentDevice;
        Bass.CurrentDevice = 0;

        try
        {
            foreach (var track in tracks)
            {
                // Streams and tracks that already have a positive duration are skipped, so
                // repeated calls do no extra work for them.
                if (track.Duration.TotalSeconds <= 0 && !track.IsStream)
                {
                    try
                    {
                        // BassFlags.Decode creates a decoding-only channel
                        // without writing to any audio device buffers.
                        int handle = Bass.CreateStream(track.Path, 0, 0, BassFlags.Decode);
                        // A zero handle means the file could not be opened, and the track keeps
                        // its zero duration.
                        if (handle != 0)
                        {
                            long length = Bass.ChannelGetLength(handle);
                            // A length of -1 signals an error and leaves the duration unchanged.
                            // Otherwise the byte length is converted to seconds using the
                            // channel's format.
                            if (length != -1)
                            {
                                double seconds = Bass.ChannelBytes2Seconds(handle, length);
                                if (seconds > 0)
                                {
                                    track.Duration = new Core.Domain.ValueObjects.Duration(seconds);
                                }
                            }
                            // Freed once the handle is valid, whether or not a duration was found.
                            Bass.StreamFree(handle);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Per-track failures are logged and the loop moves on, so one bad file
                        // does not stop the rest.
                        _logger.LogWarning("Failed to resolve duration for track {Path}: {Message}", track.Path, ex.Message);
                    }
                }
            }
        }
        finally
        {
            Bass.CurrentDevice = oldDevice;
        }
    }

    private void EnsureInitialized()
    {
        // The flag is read without taking the lock and only becomes true after InitializeAsync has
        // finished loading the cache.
        if (!_initialized)
        {
            throw new InvalidOperationException("SqlitePlaylistManager has not been initialized. Call InitializeAsync() first.");
        }
    }
}
