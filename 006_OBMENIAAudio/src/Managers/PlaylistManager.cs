/*
 * Keeps playlists in a dictionary keyed by playlist id, guarded by one lock, and returns
 * already-completed tasks, so every call does its work synchronously on the caller's thread. Most
 * mutators first work out which track is current, then change the track list, then rebuild the
 * shuffle order and move CurrentIndex so the same track stays current. CurrentIndex has two
 * meanings: in Shuffle mode with a ShuffleOrder it is a position in ShuffleOrder, whose entry is
 * an index into Tracks; otherwise it indexes Tracks directly, and -1 means no current track.
 * Import and export go through PlaylistParser, and track durations are probed with BASS decode
 * streams.
 */
using ManagedBass;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OBMENIA.Audio.Managers
{
    /// <summary>
    /// In-memory playlist manager with playlist file import and export.
    /// </summary>
    public sealed class PlaylistManager : IPlaylistManager
    {
        private readonly ILogger<PlaylistManager> _logger;
        /// <summary>
        /// Guards _playlists and the in-place changes to a playlist's tracks, mode and indices;
        /// file parsing and writing run outside it.
        /// </summary>
        private readonly Lock _lock = new();
        /// <summary>
        /// Holds both named playlists and per-player transient ones, which are told apart only by
        /// IsTransient and OwnerPlayerId.
        /// </summary>
        private readonly Dictionary<Guid, Playlist> _playlists = new();

        public PlaylistManager(ILogger<PlaylistManager> logger)
        {
            _logger = logger;
        }

        public Task<IReadOnlyList<Playlist>> GetAllAsync(bool includeTransient = false, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                // ToList inside the lock yields a new list, so later adds or removes in the
                // dictionary don't change what the caller enumerates.
                var list = _playlists.Values.AsEnumerable();
                if (!includeTransient)
                {
                    list = list.Where(p => !p.IsTransient);
                }
                return Task.FromResult<IReadOnlyList<Playlist>>(list.ToList());
            }
        }

        public Task<Playlist?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                _playlists.TryGetValue(id, out var playlist);
                return Task.FromResult(playlist);
            }
        }

        public Task<Playlist> CreateAsync(Playlist playlist, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                // Ids must be unique: an existing id throws here, whereas ImportAsync overwrites
                // an entry with the same id.
                if (_playlists.ContainsKey(playlist.Id))
                {
                    throw new InvalidOperationException($"Playlist with ID {playlist.Id} already exists");
                }

                _playlists[playlist.Id] = playlist;
                _logger.LogInformation("Created playlist {Name} ({Id}) with {TrackCount} tracks", 
                    playlist.Name, playlist.Id, playlist.Tracks.Count);
                return Task.FromResult(playlist);
            }
        }

        public Task UpdateAsync(Playlist playlist, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.ContainsKey(playlist.Id))
                {
                    throw new InvalidOperationException($"Playlist with ID {playlist.Id} not found");
                }

                // The stored instance is replaced outright, so the id must already exist and
                // nothing from the old instance is merged.
                _playlists[playlist.Id] = playlist;
                _logger.LogDebug("Updated playlist {Id}", playlist.Id);
                return Task.CompletedTask;
            }
        }

        public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.Remove(id))
                {
                    throw new InvalidOperationException($"Playlist with ID {id} not found");
                }

                _logger.LogInformation("Deleted playlist {Id}", id);
                return Task.CompletedTask;
            }
        }

        public Task AddTracksAsync(Guid id, IEnumerable<Track> tracks, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.TryGetValue(id, out var playlist))
                {
                    throw new InvalidOperationException($"Playlist with ID {id} not found");
                }

                var tracksList = tracks.ToList();
                if (tracksList.Count == 0) return Task.CompletedTask;

                // Remember current track
                Track? currentTrack = null;
                // The current track is resolved before the list changes, through ShuffleOrder in
                // Shuffle mode. Example: Tracks [A,B,C], ShuffleOrder [2,0,1], CurrentIndex 1
                // gives original index 0, so A is current.
                if (playlist.CurrentIndex >= 0)
                {
                    if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null)
                    {
                        if (playlist.CurrentIndex < playlist.ShuffleOrder.Count)
                        {
                            var originalIndex = playlist.ShuffleOrder[playlist.CurrentIndex];
                            if (originalIndex >= 0 && originalIndex < playlist.Tracks.Count)
                            {
                                currentTrack = playlist.Tracks[originalIndex];
                            }
                        }
                    }
                    else if (playlist.CurrentIndex < playlist.Tracks.Count)
                    {
                        currentTrack = playlist.Tracks[playlist.CurrentIndex];
                    }
                }

                // Durations are resolved while the lock is held, so other callers wait for the
                // file probing in UpdateTrackDurations.
                UpdateTrackDurations(tracksList);
                // Appending leaves existing indices valid, so outside Shuffle mode CurrentIndex
                // needs no change.
                playlist.Tracks.AddRange(tracksList);

                // Re-generate shuffle order if needed
                if (playlist.Mode == PlaybackMode.Shuffle)
                {
                    var rand = new Random();
                    // Sorting 0..Count-1 by random keys gives a fresh random permutation that
                    // covers every track, including the new ones.
                    playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                        .OrderBy(_ => rand.Next())
                        .ToList();

                    // Migrate index
                    if (currentTrack != null)
                    {
                        var newOriginalIndex = playlist.Tracks.IndexOf(currentTrack);
                        // Continuing the example: after adding D, a new order [3,0,2,1] holds A's
                        // index 0 at position 1, so CurrentIndex becomes 1 and A stays current.
                        playlist.CurrentIndex = playlist.ShuffleOrder.IndexOf(newOriginalIndex);
                    }
                    else if (playlist.CurrentIndex == -1 && playlist.Tracks.Count > 0)
                    {
                        playlist.CurrentIndex = 0;
                    }
                }

                _logger.LogInformation("Added {Count} tracks to playlist {Id}", tracksList.Count, id);
                return Task.CompletedTask;
            }
        }

        public Task RemoveTracksAsync(Guid id, IEnumerable<Guid> trackIds, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.TryGetValue(id, out var playlist))
                {
                    throw new InvalidOperationException($"Playlist with ID {id} not found");
                }

                // The ids go into a set, so duplicate ids count once and each track's lookup is a
                // hash check.
                var idsToRemove = trackIds.ToHashSet();
                if (idsToRemove.Count == 0) return Task.CompletedTask;

                // Remember current track
                Track? currentTrack = null;
                if (playlist.CurrentIndex >= 0)
                {
                    if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null)
                    {
                        if (playlist.CurrentIndex < playlist.ShuffleOrder.Count)
                        {
                            var originalIndex = playlist.ShuffleOrder[playlist.CurrentIndex];
                            if (originalIndex >= 0 && originalIndex < playlist.Tracks.Count)
                            {
                                currentTrack = playlist.Tracks[originalIndex];
                            }
                        }
                    }
                    else if (playlist.CurrentIndex < playlist.Tracks.Count)
                    {
                        currentTrack = playlist.Tracks[playlist.CurrentIndex];
                    }
                }

                // RemoveAll drops every track whose Id is in the set and returns how many went;
                // zero leaves the index and ShuffleOrder as they were.
                var removedCount = playlist.Tracks.RemoveAll(t => idsToRemove.Contains(t.Id));

                if (removedCount > 0)
                {
                    // Re-generate shuffle order if needed
                    if (playlist.Mode == PlaybackMode.Shuffle)
                    {
                        var rand = new Random();
                        playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                            .OrderBy(_ => rand.Next())
                            .ToList();

                        // Migrate index
                        if (currentTrack != null && !idsToRemove.Contains(currentTrack.Id))
                        {
                            var newOriginalIndex = playlist.Tracks.IndexOf(currentTrack);
                            playlist.CurrentIndex = playlist.ShuffleOrder.IndexOf(newOriginalIndex);
                        }
                        else
                        {
                            playlist.CurrentIndex = playlist.Tracks.Count > 0 ? 0 : -1;
                        }
                    }
                    else
                    {
                        // Not shuffling: drop any stale shuffle order
                        playlist.ShuffleOrder = null;
                        
                        // If the current track was removed and CurrentIndex is still in range, it
                        // is left as is and now points at the track that moved into that slot.
                        // Example: [A,B,C,D] with B current at 1; removing B gives [A,C,D] and
                        // index 1 is C. Removing D while it is current at 3 makes 3 >= 3, so the
                        // index wraps to 0.
                        if (currentTrack != null && !idsToRemove.Contains(currentTrack.Id))
                        {
                            playlist.CurrentIndex = playlist.Tracks.IndexOf(currentTrack);
                        }
                        else if (playlist.Tracks.Count == 0)
                        {
                            playlist.CurrentIndex = -1;
                        }
                        else if (playlist.CurrentIndex >= playlist.Tracks.Count)
                        {
                            playlist.CurrentIndex = 0;
                        }
                    }
                }

                _logger.LogInformation("Removed {Count} tracks from playlist {Id}. New index: {Index}", 
                    removedCount, id, playlist.CurrentIndex);
                return Task.CompletedTask;
            }
        }

        public Task ReorderTracksAsync(Guid id, IEnumerable<int> newOrder, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.TryGetValue(id, out var playlist))
                {
                    throw new InvalidOperationException($"Playlist with ID {id} not found");
                }

                // newOrder lists old indices in their new positions: entry i names the old
                // position of the track that ends up at i. An index outside the list makes the
                // indexer throw before Tracks is cleared.
                var orderList = newOrder.ToList();
                if (orderList.Count != playlist.Tracks.Count)
                {
                    throw new InvalidOperationException("New order must have same count as tracks");
                }

                // Remember current track ID
                Guid? currentTrackId = null;
                // In shuffle mode CurrentIndex is a position in ShuffleOrder, so it is mapped
                // through ShuffleOrder first; ShuffleOrder is rebuilt after the reorder.
                if (playlist.CurrentIndex >= 0)
                {
                    if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null)
                    {
                        if (playlist.CurrentIndex < playlist.ShuffleOrder.Count)
                        {
                            var originalIndex = playlist.ShuffleOrder[playlist.CurrentIndex];
                            if (originalIndex >= 0 && originalIndex < playlist.Tracks.Count)
                            {
                                currentTrackId = playlist.Tracks[originalIndex].Id;
                            }
                        }
                    }
                    else if (playlist.CurrentIndex < playlist.Tracks.Count)
                    {
                        currentTrackId = playlist.Tracks[playlist.CurrentIndex].Id;
                    }
                }

                // The new sequence is built first, then copied back into the same Tracks list,
                // because the lambda reads from Tracks. Example: [A,B,C] with order [2,0,1]
                // becomes [C,A,B].
                var reordered = orderList.Select(index => playlist.Tracks[index]).ToList();
                playlist.Tracks.Clear();
                playlist.Tracks.AddRange(reordered);

                // Update CurrentIndex to follow the track
                if (currentTrackId.HasValue)
                {
                    // The current track is looked up by Id, not position. In the example, C at old
                    // index 2 is now at 0. With no current track, CurrentIndex is left unchanged.
                    playlist.CurrentIndex = playlist.Tracks.FindIndex(t => t.Id == currentTrackId);
                }

                // This only runs when a ShuffleOrder already exists; in Shuffle mode without one,
                // CurrentIndex stays a direct index into Tracks.
                if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null)
                {
                    var rand = new Random();
                    playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                        .OrderBy(_ => rand.Next())
                        .ToList();

                    if (currentTrackId.HasValue && playlist.CurrentIndex >= 0)
                    {
                        // CurrentIndex at this point holds the track's new Tracks index, which is
                        // then turned into its position in the freshly shuffled order.
                        playlist.CurrentIndex = playlist.ShuffleOrder.IndexOf(playlist.CurrentIndex);
                    }
                }

                _logger.LogDebug("Reordered tracks in playlist {Id}. New CurrentIndex: {Index}", id, playlist.CurrentIndex);
                return Task.CompletedTask;
            }
        }

        public Task SetModeAsync(Guid id, PlaybackMode mode, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.TryGetValue(id, out var playlist))
                {
                    throw new InvalidOperationException($"Playlist with ID {id} not found");
                }

                // Remember current logical track (original index)
                int currentOriginalIndex = -1;
                // The current track is recorded as an index into Tracks, read through the old
                // mode's meaning of CurrentIndex, before Mode is overwritten.
                if (playlist.CurrentIndex >= 0)
                {
                    if (playlist.Mode == PlaybackMode.Shuffle && playlist.ShuffleOrder != null && playlist.CurrentIndex < playlist.ShuffleOrder.Count)
                    {
                        currentOriginalIndex = playlist.ShuffleOrder[playlist.CurrentIndex];
                    }
                    else if (playlist.CurrentIndex < playlist.Tracks.Count)
                    {
                        currentOriginalIndex = playlist.CurrentIndex;
                    }
                }

                playlist.Mode = mode;

                // Choosing Shuffle while already in Shuffle reshuffles again. With no current
                // track, or an empty list, CurrentIndex is left as it was.
                if (mode == PlaybackMode.Shuffle && playlist.Tracks.Count > 0)
                {
                    // Generate new shuffle order
                    var rand = new Random();
                    playlist.ShuffleOrder = Enumerable.Range(0, playlist.Tracks.Count)
                        .OrderBy(_ => rand.Next())
                        .ToList();
                    
                    // Migrate CurrentIndex to absolute position in new sequence
                    if (currentOriginalIndex != -1)
                    {
                        var newIndex = playlist.ShuffleOrder.IndexOf(currentOriginalIndex);
                        if (newIndex != -1)
                        {
                            playlist.CurrentIndex = newIndex;
                        }
                    }
                }
                else if (mode != PlaybackMode.Shuffle && currentOriginalIndex != -1)
                {
                    playlist.CurrentIndex = currentOriginalIndex;
                }

                _logger.LogInformation("Set playback mode to {Mode} for playlist {Id}. Index migrated to {Index}", 
                    mode, id, playlist.CurrentIndex);
                return Task.CompletedTask;
            }
        }

        public Task<Playlist> ImportAsync(string filePath, CancellationToken cancellationToken = default)
        {
            Playlist playlist;
            try
            {
                // Parser errors are logged with the path and rethrown unchanged, and nothing is
                // added to the dictionary.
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

            // Durations are resolved before the lock is taken, so the playlist becomes visible to
            // other callers only after probing is done.
            UpdateTrackDurations(playlist.Tracks);

            lock (_lock)
            {
                // Assignment by indexer replaces any playlist already stored under the parsed id
                // instead of throwing.
                _playlists[playlist.Id] = playlist;
            }

            return Task.FromResult(playlist);
        }

        public Task ExportAsync(Guid id, string filePath, CancellationToken cancellationToken = default)
        {
            Playlist playlist;
            lock (_lock)
            {
                // Only the lookup runs under the lock; the file is written after the lock is
                // released.
                if (!_playlists.TryGetValue(id, out playlist!))
                {
                    throw new InvalidOperationException($"Playlist with ID {id} not found");
                }
            }

            try
            {
                // The extension check ignores case, so ".PLS" also writes PLS; any other
                // extension, or none, writes M3U.
                if (Path.GetExtension(filePath).ToLowerInvariant() == ".pls")
                {
                    PlaylistParser.SaveAsPLS(playlist, filePath);
                }
                else
                {
                    PlaylistParser.SaveAsM3U(playlist, filePath);
                }

                // SourcePath is updated only after the save returns without throwing.
                playlist.SourcePath = filePath;
                _logger.LogInformation("Exported playlist {Id} to {Path}", id, filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to export playlist {Id} to {Path}", id, filePath);
                throw;
            }

            return Task.CompletedTask;
        }

        public Task<Playlist> GetOrCreateTransientAsync(Guid ownerPlayerId, string playerName, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                // At most one transient playlist is expected per player; the first match is
                // returned as is, with its tracks and index untouched.
                var existing = _playlists.Values.FirstOrDefault(p => p.IsTransient && p.OwnerPlayerId == ownerPlayerId);
                if (existing != null)
                {
                    return Task.FromResult(existing);
                }

                // A new transient playlist gets a fresh id and is named after the player. It is
                // not logged, unlike CreateAsync.
                var playlist = new Playlist(Guid.NewGuid(), $"{playerName} Playlist")
                {
                    IsTransient = true,
                    OwnerPlayerId = ownerPlayerId
                };
                _playlists[playlist.Id] = playlist;
                return Task.FromResult(playlist);
            }
        }

        public Task<Playlist> ForkToTransientAsync(Guid ownerPlayerId, string playerName, Guid sourcePlaylistId, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.TryGetValue(sourcePlaylistId, out var source))
                {
                    throw new InvalidOperationException($"Source playlist {sourcePlaylistId} not found");
                }

                // Reuse the player's transient playlist, or create one
                var existing = _playlists.Values.FirstOrDefault(p => p.IsTransient && p.OwnerPlayerId == ownerPlayerId);
                if (existing == null)
                {
                    existing = new Playlist(Guid.NewGuid(), $"{playerName} Playlist")
                    {
                        IsTransient = true,
                        OwnerPlayerId = ownerPlayerId
                    };
                    _playlists[existing.Id] = existing;
                }

                // Deep copy from source
                existing.Tracks.Clear();
                foreach (var track in source.Tracks)
                {
                    // Each track is copied into a new Track with the listed properties. Id is not
                    // among them, so the copies carry whatever Id a new Track gets. Durations are
                    // copied, not probed again.
                    existing.Tracks.Add(new Track
                    {
                        Path = track.Path,
                        Title = track.Title,
                        Artist = track.Artist,
                        Album = track.Album,
                        Duration = track.Duration,
                        IsStream = track.IsStream
                    });
                }

                existing.Mode = source.Mode;
                // Playback starts at the first track. ShuffleOrder is cleared, so even in Shuffle
                // mode CurrentIndex indexes Tracks directly until an order is built.
                existing.CurrentIndex = existing.Tracks.Count > 0 ? 0 : -1;
                existing.ShuffleOrder = null;

                return Task.FromResult(existing);
            }
        }

        public Task<Playlist> PromoteTransientAsync(Guid transientId, string? newName = null, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (!_playlists.TryGetValue(transientId, out var playlist))
                {
                    throw new InvalidOperationException($"Playlist {transientId} not found");
                }

                // Any playlist id is accepted here. Clearing the owner means
                // DeleteOwnedTransientAsync and GetOrCreateTransientAsync no longer match it, so
                // the player gets a new transient playlist next time.
                playlist.IsTransient = false;
                playlist.OwnerPlayerId = null;
                // A null or whitespace-only name keeps the current name; otherwise the name is
                // stored trimmed.
                if (!string.IsNullOrWhiteSpace(newName))
                {
                    playlist.Name = newName.Trim();
                }

                return Task.FromResult(playlist);
            }
        }

        public Task DeleteOwnedTransientAsync(Guid ownerPlayerId, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                // The matching ids are copied to a list first, because removing from the
                // dictionary while enumerating its Values would throw. A player with no transient
                // playlist is a no-op.
                var transientIds = _playlists.Values
                    .Where(p => p.IsTransient && p.OwnerPlayerId == ownerPlayerId)
                    .Select(p => p.Id)
                    .ToList();

                foreach (var id in transientIds)
                {
                    _playlists.Remove(id);
                }

                return Task.CompletedTask;
            }
        }

        private void UpdateTrackDurations(IEnumerable<Track> tracks)
        {
            // The caller's current BASS device is saved and set back in finally, even if probing
            // throws, so playback code on other devices is unaffected.
            var currentLogicalDevice = Bass.CurrentDevice;
            Bass.CurrentDevice = 0;
            try
            {
                foreach (var track in tracks)
                {
                    // Only local tracks with no positive duration are probed. The negated
                    // comparison also catches a NaN duration.
                    if (!(track.Duration.TotalSeconds > 0) && !track.IsStream)
                    {
                        try
                        {
                            // A decode-only stream reads the file without playing it. A return
                            // value of 0 means the stream could not be created, and the track
                            // keeps its duration without any log entry.
                            int stream = Bass.CreateStream(track.Path, 0, 0, BassFlags.Decode);
                            if (stream != 0)
                            {
                                long len = Bass.ChannelGetLength(stream);
                                // ChannelGetLength reports -1 when the length is unknown; in that
                                // case, or when the seconds come out non-positive, the duration is
                                // left unset.
                                if (len != -1)
                                {
                                    var sec = Bass.ChannelBytes2Seconds(stream, len);
                                    if (sec > 0)
                                    {
                                        track.Duration = new Duration(sec);
                                    }
                                }
                                // The stream is freed whether or not a length was found, so each
                                // successful CreateStream is paired with a StreamFree.
                                Bass.StreamFree(stream);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one track is logged as a warning and the loop goes on
                            // to the next track.
                            _logger.LogWarning("Failed to resolve duration for track {Path}: {Message}", track.Path, ex.Message);
                        }
                    }
                }
            }
            finally
            {
                Bass.CurrentDevice = currentLogicalDevice;
            }
        }
    }
}
