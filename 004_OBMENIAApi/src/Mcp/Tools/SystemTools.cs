/*
 * Builds the plain-text report returned by an MCP tool call, showing only the players, zones and
 * routing the caller's resource scope allows. GetSystemStatus resolves that scope from the request
 * user and fetches everything in full. It then filters players, zones and the routing matrix, and
 * writes sections for devices, playlist players, other players, zones and playlists into one
 * StringBuilder. Playlist players get a multi-line block from AppendPlayerDetails, while other
 * players get one line each. Devices and playlists are listed unfiltered.
 */
using System.ComponentModel;
using System.Text;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Utils;

namespace OBMENIA.Api.Mcp.Tools;

[McpServerToolType]
public sealed class SystemTools
{
    /// <summary>
    /// The returned string is the tool's whole result; the method only reads state and changes
    /// nothing.
    /// </summary>
    [McpServerTool(Name = "get_system_status", Title = "Get System Status",
        Destructive = false, ReadOnly = true, Idempotent = true)]
    [Description("Gets the current OBMENIA system status including playlist players (with playback state, current track, volume), other players (input, loopback, AirPlay, SoundMachine with its source and state), zones (with volume, mute state), and routing matrix. IMPORTANT: Always call this before acting on players to get their current state — do not assume state from prior context.")]
    [Authorize(Policy = "McpViewer")]
    public static async Task<string> GetSystemStatus(
        RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request,
        IPlayerManager playerManager,
        IZoneManager zoneManager,
        IMatrixRouter matrixRouter,
        IPlaylistManager playlistManager,
        IAudioEngine audioEngine,
        IWorkspaceManager workspaceManager,
        AppSettings appSettings)
    {
        // Each fetch below loads the full set one after another whatever the scope; access limits
        // apply only in the filtering step that follows.
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);
        var allPlayers = await playerManager.GetAllAsync();
        var allZones = await zoneManager.GetAllAsync();
        var fullMatrix = await matrixRouter.GetMatrixAsync();
        var playlists = await playlistManager.GetAllAsync();
        var devices = await audioEngine.GetDevicesAsync();

        var players = scope.FilterPlayers(allPlayers, p => p.Id).ToList();
        var zones = scope.FilterZones(allZones, z => z.Id).ToList();
        // A restricted scope rebuilds the matrix, dropping rows for players the caller cannot
        // access and, in each kept row, zones it cannot access. For example, if player P routes to
        // zones A and B and the caller may see P and A only, the row becomes P -> {A}. A row can
        // end up empty, which later shows as "(none)" or as no arrow.
        IReadOnlyDictionary<Guid, IReadOnlySet<Guid>> matrix = scope.IsUnrestricted
            ? fullMatrix
            : fullMatrix
                .Where(kvp => scope.CanAccessPlayer(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => (IReadOnlySet<Guid>)kvp.Value
                    .Where(scope.CanAccessZone)
                    .ToHashSet());

        // Players are split by type, Playlist versus every other type, so each group gets its own
        // section.
        var playlistPlayers = players.Where(p => p.Type == SourceType.Playlist).ToList();
        var otherPlayers = players.Where(p => p.Type != SourceType.Playlist).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("=== OBMENIA System Status ===");
        sb.AppendLine();

        // Devices
        sb.AppendLine($"## Devices ({devices.Count})");
        foreach (var device in devices)
        {
            sb.AppendLine($"  - {device.Name} [{device.DeviceType}] ({device.ChannelCount}ch)");
        }

        sb.AppendLine();
        sb.AppendLine($"## Playlist Players ({playlistPlayers.Count})");
        // Only this section prints "(none)" when empty; the Other Players section prints just its
        // header.
        if (playlistPlayers.Count == 0)
        {
            sb.AppendLine("  (none)");
        }
        foreach (var player in playlistPlayers)
        {
            AppendPlayerDetails(sb, player, zones, matrix, playlists, playlistManager, appSettings);
        }

        sb.AppendLine();
        sb.AppendLine($"## Other Players ({otherPlayers.Count})");
        foreach (var player in otherPlayers)
        {
            var typeLabel = player.Type.ToString();
            string routingInfo = "";
            if (matrix.TryGetValue(player.Id, out var zoneIds) && zoneIds.Count > 0)
            {
                // A zone id missing from the filtered zone list falls back to its raw Guid text
                // instead of a name.
                var zoneNames = zoneIds.Select(zid => zones.FirstOrDefault(z => z.Id == zid)?.Name ?? zid.ToString());
                routingInfo = " -> " + string.Join(", ", zoneNames);
            }
            sb.AppendLine($"  - {player.Name} [{typeLabel}] State: {SoundMachineMcpOps.StateText(player)}{routingInfo} (ID: {player.Id})");
            if (player.Type == SourceType.SoundMachine)
            {
                sb.AppendLine($"    {SoundMachineMcpOps.StatusLine(player)}");
            }
        }

        sb.AppendLine();

        // Zones
        var deviceLookup = devices.ToDictionary(d => d.Id, d => d.Name);

        sb.AppendLine($"## Zones ({zones.Count})");
        foreach (var zone in zones)
        {
            // deviceLookup maps device Id to name, and ToDictionary throws if two devices share an
            // Id. A zone whose DeviceId matches no listed device shows as "Unknown".
            var deviceName = deviceLookup.GetValueOrDefault(zone.DeviceId, "Unknown");
            sb.AppendLine($"  - {zone.Name} (ID: {zone.Id})");
            // ChannelIndex is shown one-based, and a stereo zone spans that channel and the next.
            // For example, ChannelIndex 2 in stereo prints "Channels: 3-4".
            var channelInfo = zone.IsStereo ? $"Channels: {zone.ChannelIndex + 1}-{zone.ChannelIndex + 2} (Stereo)" : $"Channel: {zone.ChannelIndex + 1}";
            sb.AppendLine($"    Device: {deviceName}, {channelInfo}");

            // The raw volume value is converted to decibels with the configured VolumeScale and
            // printed to one decimal place.
            var dbVolume = VolumeHelper.ToDecibels(zone.Volume.Value, appSettings.VolumeScale);
            sb.AppendLine($"    Volume: {dbVolume:F1} dB, Muted: {zone.IsMuted}");
        }

        sb.AppendLine();

        sb.AppendLine($"## Playlists ({playlists.Count})");
        foreach (var playlist in playlists)
        {
            sb.AppendLine($"  - ID: {playlist.Id}, Name: {playlist.Name}, Tracks: {playlist.Tracks.Count}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes one playlist player's block. The zones and matrix passed in are already
    /// scope-filtered, so routing names only what the caller may see.
    /// </summary>
    private static void AppendPlayerDetails(StringBuilder sb, Player player, IReadOnlyList<Zone> zones, IReadOnlyDictionary<Guid, IReadOnlySet<Guid>> matrix, IReadOnlyList<Playlist> playlists, IPlaylistManager playlistManager, AppSettings appSettings)
    {
        sb.AppendLine($"  - ID: {player.Id}");
        sb.AppendLine($"    Name: {player.Name}");
        sb.AppendLine($"    State: {player.State}");
        var dbVolume = VolumeHelper.ToDecibels(player.Volume.Value, appSettings.VolumeScale);
        sb.AppendLine($"    Volume: {dbVolume:F1} dB, Muted: {player.IsMuted}");
        if (player.CurrentTrack != null)
        {
            sb.AppendLine($"    Current Track: {player.CurrentTrack}");
        }
        // A zero position is left out, so a player that has not advanced shows no Position line.
        if (player.Position.TotalSeconds > 0)
        {
            sb.AppendLine($"    Position: {player.Position.ToDisplayString()}");
        }

        // Playlist info
        if (player.PlaylistId.HasValue)
        {
            // If PlaylistId matches no fetched playlist, the Playlist line is silently omitted.
            var playlist = playlists.FirstOrDefault(p => p.Id == player.PlaylistId.Value);
            if (playlist != null)
            {
                sb.AppendLine($"    Playlist: {playlist.Name} ({playlist.Tracks.Count} tracks)");
            }
        }

        // Routing
        if (matrix.TryGetValue(player.Id, out var zoneIds) && zoneIds.Count > 0)
        {
            var routedZones = new List<string>();
            foreach (var zoneId in zoneIds)
            {
                var zone = zones.FirstOrDefault(z => z.Id == zoneId);
                routedZones.Add(zone?.Name ?? zoneId.ToString());
            }
            sb.AppendLine($"    Routed to: {string.Join(", ", routedZones)}");
        }
        else
        {
            sb.AppendLine("    Routed to: (none)");
        }

        // The trailing blank line separates consecutive player blocks in the output.
        sb.AppendLine();
    }
}
