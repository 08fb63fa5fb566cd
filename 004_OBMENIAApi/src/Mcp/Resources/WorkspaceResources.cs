/*
 * Builds a plain-text snapshot of the whole application state for an MCP resource read. It fetches
 * players, zones, the routing matrix, playlists and devices one after another. It then renders
 * sections in a fixed order: devices, zones, players, playlists, routing matrix. IDs are turned
 * into names from the fetched lists where possible, with the raw ID or "Unknown" as fallback.
 * Volumes are shown in decibels via VolumeHelper and the configured volume scale.
 */
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Utils;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text;

namespace OBMENIA.Api.Mcp.Resources;

/// <summary>
/// MCP resources for workspace state exposure
/// </summary>
[McpServerResourceType]
public sealed class WorkspaceResources
{
    [McpServerResource(UriTemplate = "obmenia://workspace", Name = "Current Workspace", MimeType = "text/plain", Title = "OBMENIA Current Workspace State")]
    [System.ComponentModel.Description("Returns the current OBMENIA workspace state: all players with playback info, zones with volume/mute, routing matrix, playlists, and devices.")]
    public static async Task<string> GetWorkspaceState(
        IPlayerManager playerManager,
        IZoneManager zoneManager,
        IMatrixRouter matrixRouter,
        IPlaylistManager playlistManager,
        IAudioEngine audioEngine,
        AppSettings appSettings)
    {
        // The five lookups are awaited one by one, so each section reflects its own fetch rather
        // than one shared instant.
        var players = await playerManager.GetAllAsync();
        var zones = await zoneManager.GetAllAsync();
        var matrix = await matrixRouter.GetMatrixAsync();
        var playlists = await playlistManager.GetAllAsync();
        var devices = await audioEngine.GetDevicesAsync();

        var builder = new StringBuilder();
        builder.AppendLine("=== OBMENIA Workspace State ===");
        builder.AppendLine();

        // Section header counts come from the same fetched collections that are listed below them.
        builder.AppendLine($"## Devices ({devices.Count})");
        foreach (var device in devices)
        {
            builder.AppendLine($"  - ID: {device.Id}");
            builder.AppendLine($"    Name: {device.Name}");
            builder.AppendLine($"    Type: {device.DeviceType}");
            builder.AppendLine($"    Channels: {device.ChannelCount}");
            builder.AppendLine($"    Sample Rate: {device.SampleRate} Hz");
            builder.AppendLine($"    Initialized: {device.IsInitialized}");
        }
        builder.AppendLine();

        // Device IDs must be unique, since ToDictionary throws on a duplicate key; zones whose
        // DeviceId is not in the map show "Unknown".
        var deviceMap = devices.ToDictionary(d => d.Id, d => d.Name);

        builder.AppendLine($"## Zones ({zones.Count})");
        foreach (var zone in zones)
        {
            var deviceName = deviceMap.GetValueOrDefault(zone.DeviceId, "Unknown");
            builder.AppendLine($"  - {zone.Name} (ID: {zone.Id})");
            // ChannelIndex is zero-based and printed one-based, so index 0 appears as Channel: 1.
            builder.AppendLine($"    Device: {deviceName}, Channel: {zone.ChannelIndex + 1}");
            var zoneDb = VolumeHelper.ToDecibels(zone.Volume.Value, appSettings.VolumeScale);
            builder.AppendLine($"    Volume: {zoneDb:F1} dB");
            builder.AppendLine($"    Muted: {zone.IsMuted}");
        }
        builder.AppendLine();

        builder.AppendLine($"## Players ({players.Count})");
        foreach (var player in players)
        {
            builder.AppendLine($"  - ID: {player.Id}");
            builder.AppendLine($"    Name: {player.Name}");
            builder.AppendLine($"    Type: {player.Type}");
            if (player.Type == SourceType.AirPlay)
            {
                // A null session state prints the enum's default value; the sender name and error
                // are each appended after a " · " separator only when present.
                builder.AppendLine($"    AirPlay: {player.AirPlaySessionState.GetValueOrDefault()}{(player.AirPlaySenderName is null ? "" : $" · {player.AirPlaySenderName}")}{(player.AirPlayError is null ? "" : $" · {player.AirPlayError}")}");
            }
            if (player.Type == SourceType.SoundMachine)
            {
                builder.AppendLine($"    {SoundMachineMcpOps.StatusLine(player)}");
            }
            builder.AppendLine($"    State: {SoundMachineMcpOps.StateText(player)}");
            var playerDb = VolumeHelper.ToDecibels(player.Volume.Value, appSettings.VolumeScale);
            builder.AppendLine($"    Volume: {playerDb:F1} dB");
            builder.AppendLine($"    Muted: {player.IsMuted}");
            if (player.CurrentTrack is not null)
            {
                builder.AppendLine($"    Current Track: {player.CurrentTrack}");
            }
            // A position of zero seconds or less is left out.
            if (player.Position.TotalSeconds > 0)
            {
                builder.AppendLine($"    Position: {player.Position.ToDisplayString()}");
            }
            // Find playlist name by Id
            if (player.PlaylistId.HasValue)
            {
                // A PlaylistId with no matching playlist in the fetched list produces no Playlist
                // line.
                var playlist = playlists.FirstOrDefault(p => p.Id == player.PlaylistId.Value);
                if (playlist != null)
                {
                    builder.AppendLine($"    Playlist: {playlist.Name} ({playlist.Tracks.Count} tracks, mode: {playlist.Mode})");
                }
            }
            if (player.CrossfadeDuration > 0)
            {
                builder.AppendLine($"    Crossfade: {player.CrossfadeDuration}s");
            }
            
            // Show routed zones
            if (matrix.TryGetValue(player.Id, out var routedZones) && routedZones.Count > 0)
            {
                // Map zone IDs to zone names
                var zoneNames = new List<string>();
                // A routed zone ID without a matching zone is listed as the bare GUID; a player
                // absent from the matrix or with an empty list shows (none).
                foreach (var zoneId in routedZones)
                {
                    var zone = zones.FirstOrDefault(z => z.Id == zoneId);
                    zoneNames.Add(zone != null ? $"{zone.Name} ({zoneId})" : zoneId.ToString());
                }
                builder.AppendLine($"    Routed to: {string.Join(", ", zoneNames)}");
            }
            else
            {
                builder.AppendLine("    Routed to: (none)");
            }
        }
        builder.AppendLine();

        builder.AppendLine($"## Playlists ({playlists.Count})");
        foreach (var playlist in playlists)
        {
            builder.AppendLine($"  - ID: {playlist.Id}");
            builder.AppendLine($"    Name: {playlist.Name}");
            builder.AppendLine($"    Mode: {playlist.Mode}");
            builder.AppendLine($"    Tracks ({playlist.Tracks.Count}):");
            // At most 20 track names are listed, each by title or else path; a playlist of 25
            // tracks lists 20 and then "... and 5 more".
            foreach (var track in playlist.Tracks.Take(20))
            {
                builder.AppendLine($"      - {track.Title ?? track.Path}");
            }
            if (playlist.Tracks.Count > 20)
            {
                builder.AppendLine($"      ... and {playlist.Tracks.Count - 20} more");
            }
        }
        builder.AppendLine();

        builder.AppendLine("## Routing Matrix");
        // Only an empty matrix prints the placeholder; if every entry has an empty zone list, the
        // section header stands alone.
        if (matrix.Count == 0)
        {                builder.AppendLine("  (no routes configured)");}
        else
        {
            foreach (var (playerId, zoneIds) in matrix)
            {
                if (zoneIds.Count > 0)
                {
                    // Player names come from the fetched players and fall back to the ID; zone
                    // names likewise fall back to the zone ID.
                    var playerName = players.FirstOrDefault(p => p.Id == playerId)?.Name ?? playerId.ToString();
                    var zoneNamesRaw = zoneIds.Select(zid => 
                    {
                        var zone = zones.FirstOrDefault(z => z.Id == zid);
                        return zone?.Name ?? zid.ToString();
                    });
                    builder.AppendLine($"  {playerName} -> {string.Join(", ", zoneNamesRaw)}");
                }
            }
        }

        return builder.ToString();
    }
}
