using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Playlist storage. Transient playlists belong to one player and are hidden from listings unless
/// includeTransient is set.
/// </summary>
public interface IPlaylistManager
{
    /// <summary>
    /// Transient playlists are excluded by default, so library views show only saved playlists.
    /// </summary>
    Task<IReadOnlyList<Playlist>> GetAllAsync(bool includeTransient = false, CancellationToken cancellationToken = default);
    Task<Playlist?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Playlist> CreateAsync(Playlist playlist, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves the playlist record; track edits go through AddTracksAsync, RemoveTracksAsync and
    /// ReorderTracksAsync.
    /// </summary>
    Task UpdateAsync(Playlist playlist, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deleting by id removes the player's reference to it through the delete itself and leaves
    /// player rows untouched.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Adds the given tracks to the playlist.
    /// </summary>
    Task AddTracksAsync(Guid id, IEnumerable<Track> tracks, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tracks are removed by track id, not by position.
    /// </summary>
    Task RemoveTracksAsync(Guid id, IEnumerable<Guid> trackIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// newOrder lists the current indexes in their new order; for example [2,0,1] puts the third
    /// track first.
    /// </summary>
    Task ReorderTracksAsync(Guid id, IEnumerable<int> newOrder, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sets the playback mode stored on the playlist, apart from the mode set on the player.
    /// </summary>
    Task SetModeAsync(Guid id, PlaybackMode mode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates a new playlist from the file and returns it.
    /// </summary>
    Task<Playlist> ImportAsync(string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writes the playlist to filePath.
    /// </summary>
    Task ExportAsync(Guid id, string filePath, CancellationToken cancellationToken = default);

    // Transient playlist management
    Task<Playlist> GetOrCreateTransientAsync(Guid ownerPlayerId, string playerName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Forks a fresh transient from a real playlist — the player's seed snapshot.
    /// The new transient keeps the source's saved tracks and weights but never its
    /// PlayCounts, and starts at position 0.
    /// </summary>
    Task<Playlist> ForkToTransientAsync(Guid ownerPlayerId, string playerName, Guid sourcePlaylistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Promotes a transient to a real saved playlist (name and Keep preference).
    /// The tracks and their play counts land in the newly saved row — the library's
    /// "Save as New" output — and the player is bound to it. Returns the saved playlist.
    /// </summary>
    Task<Playlist> PromoteTransientAsync(Guid transientId, string? newName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a player's owned transient, if it still has one. The player's
    /// reference to it is cleared by the deletion itself (direct delete never
    /// touches player rows; player-delete drops the row entirely).
    /// </summary>
    Task DeleteOwnedTransientAsync(Guid ownerPlayerId, CancellationToken cancellationToken = default);
}
