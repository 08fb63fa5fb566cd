/*
 * Exposes two MCP tools that read or change the volume and mute state of a single player or zone,
 * taking decibels from the caller and storing slider positions. Both follow the same path:
 * validate the GUID and mute argument, resolve the caller's workspace scope and load the entity.
 * They then either report its current state or apply the requested changes and report the result
 * through FormatDb. Players are changed by editing the entity and calling UpdateAsync. Zones go
 * through the zone manager's setters and are reloaded for the reply.
 */
using Microsoft.AspNetCore.Authorization;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Utils;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// MCP tools for controlling player and zone volume. Volume inputs are in decibels on the fader scale
/// (0 dB = maximum, -20 dB = quiet, -40 dB = silent).
/// </summary>
[McpServerToolType]
public sealed class VolumeTools
{
    [Authorize(Policy = "McpOperator")]
    [McpServerTool(Name = "set_player_volume", Title = "Set Player Volume", ReadOnly = false, Destructive = false)]
    [Description("Sets the volume and/or mute state of an audio player.")]
    public static async Task<string> SetPlayerVolume(
        RequestContext<CallToolRequestParams> request,
        IPlayerManager playerManager,
        IWorkspaceManager workspaceManager,
        AppSettings appSettings,
        [Description("The player ID (GUID).")] string playerId,
        [Description("Volume in decibels on the fader scale. 0 = maximum (unity gain), -6 ≈ half amplitude, -20 = quiet, -40 = silent (the floor). Values below -40 are clamped to silence. Do NOT convert to linear — pass the dB value directly.")] double? volumeDb = null,
        [Description("Mute state: \"mute\" to mute, \"unmute\" to unmute. Omit to keep the current mute state.")] string? mute = null)
    {
        if (!Guid.TryParse(playerId, out var id)) return "Error: Invalid player ID format. Expected a GUID.";

        // When valid is true, a null muteState means no mute change was requested, which is how
        // the checks below treat it.
        var muteState = McpToolArgs.ParseOnOff(mute, out var valid);
        if (!valid) return $"Error: Invalid mute value '{mute}'. Use \"mute\" or \"unmute\".";

        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);
        // An inaccessible player gets the same not-found message as a missing one, so callers
        // cannot tell the two apart.
        if (!scope.CanAccessPlayer(id)) return $"Error: Player '{playerId}' not found.";

        var player = await playerManager.GetByIdAsync(id);
        if (player is null) return $"Error: Player '{playerId}' not found.";

        // With neither argument given, the tool only reports the current state and changes
        // nothing.
        if (volumeDb is null && muteState is null)
        {
            return $"Player '{player.Name}': volume={FormatDb(player.Volume.Value)}, muted={player.IsMuted}.";
        }

        if (volumeDb is not null)
        {
            // Convert dB -> slider (0..1).
            var db = (float)Math.Clamp(volumeDb.Value, -40d, 0d);
            // The input is clamped to the -40..0 dB fader range before conversion to a slider
            // Level, so -55 becomes -40 and +3 becomes 0.
            player.Volume = new Level(VolumeHelper.FaderDecibelsToSlider(db));
            await playerManager.UpdateAsync(player);
        }

        if (muteState is not null)
        {
            player.IsMuted = muteState.Value;
            // When both volume and mute are given, the player is saved twice, once after each
            // change.
            await playerManager.UpdateAsync(player);
        }

        var result = $"Player '{player.Name}': volume set to {FormatDb(player.Volume.Value)}";
        if (muteState is not null) result += $", muted={player.IsMuted}";
        return result + ".";
    }

    [Authorize(Policy = "McpOperator")]
    [McpServerTool(Name = "set_zone_volume", Title = "Set Zone Volume", ReadOnly = false, Destructive = false)]
    [Description("Sets the volume and/or mute state of an output zone (physical speaker/channel).")]
    public static async Task<string> SetZoneVolume(
        RequestContext<CallToolRequestParams> request,
        IZoneManager zoneManager,
        IWorkspaceManager workspaceManager,
        AppSettings appSettings,
        [Description("The zone ID (GUID).")] string zoneId,
        [Description("Volume in decibels on the fader scale. 0 = maximum (unity gain), -6 ≈ half amplitude, -20 = quiet, -40 = silent (the floor). Values below -40 are clamped to silence. Do NOT convert to linear — pass the dB value directly.")] double? volumeDb = null,
        [Description("Mute state: \"mute\" to mute, \"unmute\" to unmute. Omit to keep the current mute state.")] string? mute = null)
    {
        if (!Guid.TryParse(zoneId, out var id)) return "Error: Invalid zone ID format. Expected a GUID.";

        var muteState = McpToolArgs.ParseOnOff(mute, out var valid);
        if (!valid) return $"Error: Invalid mute value '{mute}'. Use \"mute\" or \"unmute\".";

        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);
        if (!scope.CanAccessZone(id)) return $"Error: Zone '{zoneId}' not found.";

        var zone = await zoneManager.GetByIdAsync(id);
        if (zone is null) return $"Error: Zone '{zoneId}' not found.";

        if (volumeDb is null && muteState is null)
        {
            return $"Zone '{zone.Name}': volume={FormatDb(zone.Volume.Value)}, muted={zone.IsMuted}.";
        }

        if (volumeDb is not null)
        {
            var db = (float)Math.Clamp(volumeDb.Value, -40d, 0d);
            // Zones are changed by ID through the manager, not on the fetched instance, so the
            // reply uses a fresh GetByIdAsync whose null-forgiving operator assumes the zone still
            // exists.
            await zoneManager.SetVolumeAsync(id, new Level(VolumeHelper.FaderDecibelsToSlider(db)));
        }

        if (muteState is not null)
        {
            await zoneManager.SetMuteAsync(id, muteState.Value);
        }

        // Refresh for the response
        zone = (await zoneManager.GetByIdAsync(id))!;
        var result = $"Zone '{zone.Name}': volume set to {FormatDb(zone.Volume.Value)}";
        if (muteState is not null) result += $", muted={zone.IsMuted}";
        return result + ".";
    }

    /// <summary>
    /// Formats a component gain for tool responses as its decibel value.
    /// </summary>
    private static string FormatDb(float sliderValue)
    {
        // Converts the stored slider position back to fader decibels; negative infinity is shown
        // as silent, and other values get one decimal in the invariant culture, so -6.02 prints as
        // "-6.0 dB" on any locale.
        var db = VolumeHelper.SliderToFaderDecibels(sliderValue);
        return float.IsNegativeInfinity(db)
            ? "-∞ dB (silent)"
            : $"{db.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} dB";
    }
}
