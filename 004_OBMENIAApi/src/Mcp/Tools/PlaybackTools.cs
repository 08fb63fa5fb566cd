/*
 * Exposes one MCP tool that drives a single player's transport. It resolves the caller's workspace
 * scope from the request user, then hands off to a worker that checks the player ID, confirms the
 * player is in that scope, loads it and maps the action string to one IPlayerManager call. Every
 * outcome, bad input included, comes back as a plain text reply, with errors prefixed by "Error:".
 */
using ModelContextProtocol;
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// MCP tools for controlling player playback.
/// </summary>
[McpServerToolType]
public sealed class PlaybackTools
{
    /// <summary>
    /// Sends playback commands (play, pause, stop, next, previous, seek) to a specific player.
    /// </summary>
    [McpServerTool(Name = "control_playback", Title = "Control Playback", ReadOnly = false, Destructive = false), Description("Controls playback of an audio player. Use this to play/resume, pause, stop, skip tracks, or seek to a position. IMPORTANT: To unpause/resume a paused player, use the 'play' (or 'resume') action.")]
    [Authorize(Policy = "McpOperator")]
    public static async Task<string> ControlPlayback(
        RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request,
        IPlayerManager playerManager,
        IWorkspaceManager workspaceManager,
        [Description("The player ID (GUID). Use get_system_status to discover available player IDs.")] string playerId,
        [Description("Action to perform: 'play' (also resumes from pause), 'resume' (alias for play), 'pause', 'stop', 'next', 'previous', or 'seek'.")] string action,
        [Description("Seek position in seconds. Required only when action is 'seek'.")] double? position = null)
    {
        // The scope is resolved once per call from the authenticated user and the workspace
        // manager, and it limits which player IDs the worker will accept.
        var scope = await Auth.ResourceScope.ResolveAsync(request.User, workspaceManager);
        return await ControlPlaybackAsync(scope, playerManager, playerId, action, position);
    }

    /// <summary>
    /// Takes an already resolved scope, so the checks and the dispatch do not depend on the request
    /// object. The checks run in order: ID format, then workspace access, then existence, so a
    /// player outside the active workspace is rejected before any lookup is made.
    /// </summary>
    internal static async Task<string> ControlPlaybackAsync(Auth.ResourceScope scope, IPlayerManager playerManager, string playerId, string action, double? position)
    {
        if (!Guid.TryParse(playerId, out var pid))
            return "Error: Invalid player ID format. Expected a GUID.";

        if (!scope.CanAccessPlayer(pid))
            return "Error: Player is not available in the active workspace.";

        var player = await playerManager.GetByIdAsync(pid);
        if (player is null)
            return $"Error: Player '{playerId}' not found.";

        // Matching is case-insensitive through ToLowerInvariant, so 'Pause' and 'PAUSE' both reach
        // the pause branch; any other text falls to the default error, which lists the valid
        // actions.
        switch (action.ToLowerInvariant())
        {
            case "play" or "resume":
            {
                // All three paths below make the same PlayAsync call and differ only in the reply
                // text: a SoundMachine player gets a request acknowledgement, a paused player
                // reports resumed, and a player in any other state reports playing.
                var sm = player.Type == SourceType.SoundMachine ? player : null;
                if (sm is not null)
                {
                    await playerManager.PlayAsync(pid);
                    return $"Play now requested for player '{player.Name}'.";
                }

                if (player.State == PlaybackState.Paused)
                {
                    await playerManager.PlayAsync(pid);
                    return $"Player '{player.Name}' resumed.";
                }

                await playerManager.PlayAsync(pid);
                return $"Player '{player.Name}' is now playing.";
            }
            case "pause":
                await playerManager.PauseAsync(pid);
                return $"Player '{player.Name}' paused.";

            case "stop":
                await playerManager.StopAsync(pid);
                return $"Player '{player.Name}' stopped.";

            case "next":
                await playerManager.NextTrackAsync(pid);
                return $"Player '{player.Name}' skipped to next track.";

            case "previous":
                await playerManager.PreviousTrackAsync(pid);
                return $"Player '{player.Name}' went back to previous track.";

            case "seek":
                // Seek is the only action that needs a position, and without one nothing is sent
                // to the player manager. The seconds value is wrapped in a Duration, and the reply
                // shows one decimal, so 12.34 reads as 12.3s.
                if (position is null)
                    return "Error: Seek position is required when action is 'seek'.";
                await playerManager.SeekAsync(pid, new OBMENIA.Core.Domain.ValueObjects.Duration(position.Value));
                return $"Player '{player.Name}' seeked to {position.Value:F1}s.";

            default:
                return $"Error: Unknown action '{action}'. Valid actions: play, resume, pause, stop, next, previous, seek.";
        }
    }

    private static string StandbyReason(SoundMachineSessionState? state) => state switch
    {
        SoundMachineSessionState.BrokerFailed => "the licensing service is unreachable",
        SoundMachineSessionState.Connecting => "checking now",
        SoundMachineSessionState.Idle => "nothing is scheduled right now",
        _ => "waiting for the network",
    };
}
