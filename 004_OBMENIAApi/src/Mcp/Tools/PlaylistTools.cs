/*
 * Provides MCP tools that create playlists, add or reorder their tracks, set their playback mode
 * and assign one to a player. Each tool parses its GUID arguments and loads the target entities
 * before changing anything, and it returns an "Error:" message as soon as a check fails. The
 * create, track and mode tools publish a PlaylistChangedEvent only after the manager call has
 * completed, so listeners hear of a change only once it has been made. Assigning a playlist to a
 * player publishes no event here.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// MCP tools for managing playlists.
/// </summary>
[McpServerToolType]
public sealed class PlaylistTools
{
    /// <summary>
    /// Creates a new playlist with the given name.
    /// </summary>
    [McpServerTool(Name = "create_playlist", Title = "Create Playlist", ReadOnly = false, Destructive = false), Description("Creates a new playlist.")]
    [Authorize(Policy = "McpAdmin")]
    public static async Task<string> CreatePlaylist(
        IPlaylistManager playlistManager,
        IEventPublisher eventPublisher,
        [Description("Name for the new playlist.")] string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Error: Playlist name is required.";

        var playlist = new Playlist(Guid.NewGuid(), name.Trim());
        // The event is published only after CreateAsync completes and carries the new playlist's
        // ID; if creation throws, no event is sent.
        await playlistManager.CreateAsync(playlist);
        await eventPublisher.PublishAsync(new PlaylistChangedEvent { PlaylistId = playlist.Id });

        return $"Playlist '{playlist.Name}' created with ID: {playlist.Id}. " +
               $"You can now add tracks with manage_tracks.";
    }

    /// <summary>
    /// Adds tracks to or reorders tracks in a playlist, based on the specified action.
    /// </summary>
    [McpServerTool(Name = "manage_tracks", Title = "Manage Playlist Tracks", ReadOnly = false, Destructive = false), Description(
        "Adds tracks to a playlist or reorders existing tracks. " +
        "Tracks can be file paths or stream URLs.")]
    [Authorize(Policy = "McpAdmin")]
    public static async Task<string> ManageTracks(
        IPlaylistManager playlistManager,
        IEventPublisher eventPublisher,
        [Description("Action: 'add' to add tracks, 'reorder' to reorder.")] string action,
        [Description("The playlist ID (GUID).")] string playlistId,
        [Description("For 'add': comma-separated file paths or stream URLs. For 'reorder': comma-separated track indices in desired order (0-based).")] string items)
    {
        // The playlist is loaded once, up front, and its name and current track count are reused
        // by both actions below.
        if (!Guid.TryParse(playlistId, out var pid))
            return "Error: Invalid playlist ID format. Expected a GUID.";

        var playlist = await playlistManager.GetByIdAsync(pid);
        if (playlist is null)
            return $"Error: Playlist '{playlistId}' not found.";

        switch (action.ToLowerInvariant())
        {
            case "add":
                // Items are split on commas and trimmed, and empty entries are dropped, so 'a.mp3,
                // ,b.mp3' yields two entries.
                var urls = items.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (urls.Length == 0)
                    return "Error: At least one file path or URL is required.";

                var tracks = new List<Track>();
                foreach (var url in urls)
                {
                    // A file path's track name is its file name without extension, so
                    // 'C:\Music\Song.mp3' becomes 'Song'. For an http or https URL, with the
                    // scheme matched case-insensitively, the whole URL is used as the name
                    // instead.
                    var name = Path.GetFileNameWithoutExtension(url);
                    if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        name = url;
                    }
                    tracks.Add(new Track(Guid.NewGuid(), url, name));
                }

                // The total is the count loaded before the add plus the number added, taken before
                // the add: the manager adds to the very playlist loaded above.
                var total = playlist.Tracks.Count + tracks.Count;
                await playlistManager.AddTracksAsync(pid, tracks);
                await eventPublisher.PublishAsync(new PlaylistChangedEvent { PlaylistId = pid });

                return $"Added {tracks.Count} track(s) to playlist '{playlist.Name}'. Total tracks: {total}.";

            case "reorder":
                // Every part must parse as an integer, and the first part that does not ends the
                // call with an error before anything is reordered.
                var indexParts = items.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var indices = new List<int>();
                foreach (var part in indexParts)
                {
                    if (!int.TryParse(part, out var idx))
                        return $"Error: Invalid index '{part}'. Expected integer.";
                    indices.Add(idx);
                }

                // Only the number of indices is checked here. With three tracks, '2,0,1' is passed
                // on to ReorderTracksAsync, while '1,0' is refused. The index values are passed
                // through as given.
                if (indices.Count != playlist.Tracks.Count)
                    return $"Error: Reorder requires exactly {playlist.Tracks.Count} indices (one per track), got {indices.Count}.";

                await playlistManager.ReorderTracksAsync(pid, indices);
                await eventPublisher.PublishAsync(new PlaylistChangedEvent { PlaylistId = pid });

                return $"Reordered tracks in playlist '{playlist.Name}'.";

            default:
                return $"Error: Unknown action '{action}'. Valid actions: add, reorder.";
        }
    }

    /// <summary>
    /// Sets the playback mode for a playlist.
    /// </summary>
    [McpServerTool(Name = "set_playback_mode", Title = "Set Playback Mode", ReadOnly = false, Destructive = false), Description(
        "Sets the playback mode for a playlist. Controls how tracks are played: " +
        "sequentially, on repeat, or shuffled.")]
    [Authorize(Policy = "McpOperator")]
    public static async Task<string> SetPlaybackMode(
        IPlaylistManager playlistManager,
        IEventPublisher eventPublisher,
        [Description("The playlist ID (GUID).")] string playlistId,
        [Description("Playback mode: 'Sequential' (play once), 'RepeatOne' (repeat current track), 'RepeatAll' (repeat playlist), 'Shuffle' (random order), or 'StopAfterCurrent' (finish the current track, then stop).")] string mode)
    {
        if (!Guid.TryParse(playlistId, out var pid))
            return "Error: Invalid playlist ID format. Expected a GUID.";

        var playlist = await playlistManager.GetByIdAsync(pid);
        if (playlist is null)
            return $"Error: Playlist '{playlistId}' not found.";

        // Parsing ignores case, so 'shuffle' and 'SHUFFLE' both give PlaybackMode.Shuffle. The
        // playlist is looked up first, so a missing playlist is reported before a bad mode.
        if (!Enum.TryParse<PlaybackMode>(mode, ignoreCase: true, out var playbackMode))
            return $"Error: Invalid playback mode '{mode}'. Valid values: Sequential, RepeatOne, RepeatAll, Shuffle, StopAfterCurrent.";

        await playlistManager.SetModeAsync(pid, playbackMode);
        await eventPublisher.PublishAsync(new PlaylistChangedEvent { PlaylistId = pid });

        return $"Playback mode for playlist '{playlist.Name}' set to {playbackMode}.";
    }

    /// <summary>
    /// Assigns a playlist to a player.
    /// </summary>
    [McpServerTool(Name = "assign_playlist", Title = "Assign Playlist to Player", ReadOnly = false, Destructive = false), Description("Assigns a playlist to a player so it can play tracks from it.")]
    [Authorize(Policy = "McpAdmin")]
    public static async Task<string> AssignPlaylist(
        IPlayerManager playerManager,
        IPlaylistManager playlistManager,
        [Description("The player ID (GUID).")] string playerId,
        [Description("The playlist ID (GUID).")] string playlistId)
    {
        // Both IDs are parsed before any lookup, and the player is looked up before the playlist,
        // so a call with several problems reports only the first one in that order.
        if (!Guid.TryParse(playerId, out var pid))
            return "Error: Invalid player ID format. Expected a GUID.";

        if (!Guid.TryParse(playlistId, out var plid))
            return "Error: Invalid playlist ID format. Expected a GUID.";

        var player = await playerManager.GetByIdAsync(pid);
        if (player is null)
            return $"Error: Player '{playerId}' not found.";

        var playlist = await playlistManager.GetByIdAsync(plid);
        if (playlist is null)
            return $"Error: Playlist '{playlistId}' not found.";

        // The reply's track count comes from the playlist loaded above, read before the assignment
        // call.
        await playerManager.SetPlaylistAsync(pid, plid);

        return $"Playlist '{playlist.Name}' ({playlist.Tracks.Count} tracks) assigned to player '{player.Name}'.";
    }
}
