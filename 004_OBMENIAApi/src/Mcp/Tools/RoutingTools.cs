/*
 * Exposes an MCP tool that attaches an audio player to, or detaches it from, one or more output
 * zones, for callers meeting the McpOperator policy. The call parses the player ID and resolves
 * the caller's workspace scope. It then checks the player and every zone against that scope and
 * the managers before anything changes. Only once all checks pass does the action choose
 * AttachToZonesAsync or DetachFromZonesAsync, and every failure comes back as a text message
 * starting with 'Error:' rather than an exception.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Protocol;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Mcp.Tools;

[McpServerToolType]
public sealed class RoutingTools
{
    [McpServerTool(Name = "manage_routing", Title = "Manage Audio Routing",
        Destructive = false, ReadOnly = false)]
    [Description("Routes or unroutes an audio player to/from output zones. This controls which physical outputs a player sends audio to.")]
    [Authorize(Policy = "McpOperator")]
    public static async Task<string> ManageRouting(
        RequestContext<CallToolRequestParams> request,
        IPlayerManager playerManager,
        IZoneManager zoneManager,
        IWorkspaceManager workspaceManager,
        [Description("Action: 'route' to connect a player to zones, or 'unroute' to disconnect.")] string action,
        [Description("The player ID (GUID).")] string playerId,
        [Description("Comma-separated list of zone IDs (GUIDs) to route/unroute.")] string zoneIds)
    {
        if (!Guid.TryParse(playerId, out var pid))
        {
            return "Error: Invalid player ID format. Expected a GUID.";
        }

        // Players and zones outside the caller's workspace assignment read as not found.
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);
        var player = scope.CanAccessPlayer(pid) ? await playerManager.GetByIdAsync(pid) : null;
        if (player is null)
        {
            return $"Error: Player '{playerId}' not found.";
        }

        var zoneIdList = new List<Guid>();
        // Used together, the two split options drop blank and whitespace-only entries and trim the
        // rest, so ' a , ,b' yields the parts 'a' and 'b'; input made only of commas or spaces
        // yields no parts and is rejected below.
        var parts = zoneIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            if (!Guid.TryParse(part, out var zid))
            {
                return $"Error: Invalid zone ID format '{part}'. Expected a GUID.";
            }
            zoneIdList.Add(zid);
        }

        if (zoneIdList.Count == 0)
        {
            return "Error: At least one zone ID is required.";
        }

        // Validate zones exist
        var zoneNames = new List<string>();
        // Every zone is checked before any routing change, so a single missing or out-of-scope
        // zone leaves the player untouched. Duplicate IDs are not removed and are passed on as
        // given.
        foreach (var zid in zoneIdList)
        {
            var zone = scope.CanAccessZone(zid) ? await zoneManager.GetByIdAsync(zid) : null;
            if (zone is null)
            {
                return $"Error: Zone '{zid}' not found.";
            }
            zoneNames.Add(zone.Name);
        }

        // Matching ignores case, so 'Route' also works. An unknown action is reported only after
        // the player and all zones have passed validation.
        switch (action.ToLowerInvariant())
        {
            case "route":
                await playerManager.AttachToZonesAsync(pid, zoneIdList);
                await Task.Delay(500);
                return $"Player '{player.Name}' routed to zones: {string.Join(", ", zoneNames)}.";

            case "unroute":
                await playerManager.DetachFromZonesAsync(pid, zoneIdList);
                return $"Player '{player.Name}' unrouted from zones: {string.Join(", ", zoneNames)}.";

            default:
                return $"Error: Unknown action '{action}'. Valid actions: route, unroute.";
        }
    }
}
