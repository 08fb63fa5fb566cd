/*
 * Provides three admin-only MCP tools that create players of different source types and report the
 * new player's ID as text. Each tool runs its checks in turn and returns an "Error:" message at
 * the first one that fails. It then builds a Player with a fresh GUID and a trimmed name and
 * stores it through IPlayerManager. The process-loopback and AirPlay variants are also gated by
 * license features and start the player right after storing it; the plain player is stored without
 * being started.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using LicenseManager = OBMENIA.Licensing.Services.LicenseManager;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// MCP tools for managing audio players.
/// </summary>
[McpServerToolType]
public sealed class PlayerManagementTools
{
    /// <summary>
    /// Creates a new audio player with the given name.
    /// </summary>
    [McpServerTool(Name = "create_player", Title = "Create Player", ReadOnly = false, Destructive = false), Description("Creates a new audio player that can be assigned a playlist and routed to zones.")]
    [Authorize(Policy = "McpAdmin")]
    public static async Task<string> CreatePlayer(
        IPlayerManager playerManager,
        [Description("Name for the new player (e.g. 'Lobby Music', 'Conference Room').")] string name)
    {
        // Blank or whitespace-only names are refused; any other name is trimmed, so ' Lobby ' is
        // stored as 'Lobby'.
        if (string.IsNullOrWhiteSpace(name))
            return "Error: Player name is required.";

        var player = new Player(Guid.NewGuid(), name.Trim());
        await playerManager.CreateAsync(player);

        return $"Player '{player.Name}' created with ID: {player.Id}. " +
               $"You can now assign a playlist with assign_playlist and route it to zones with manage_routing.";
    }

    /// <summary>
    /// Creates a new player that captures audio from a specific running process by
    /// executable name (e.g. "Spotify.exe"). Windows-only; auto-starts on creation.
    /// </summary>
    [McpServerTool(Name = "create_process_loopback_player", Title = "Create Process Loopback Player", ReadOnly = false, Destructive = false), Description(
        "Creates a player that captures audio from a specific running application " +
        "(e.g. Spotify.exe, chrome.exe). Requires Windows 10 build 19041+ and the " +
        "ProcessLoopback license feature.")]
    [Authorize(Policy = "McpAdmin")]
    public static async Task<string> CreateProcessLoopbackPlayer(
        IPlayerManager playerManager,
        IProcessLoopbackCapture capture,
        LicenseManager licenseManager,
        [Description("Name for the new player (e.g. 'Spotify').")] string name,
        [Description("Target process executable name including '.exe' (e.g. 'Spotify.exe', 'chrome.exe'). Case-insensitive. Capture covers the application's whole process tree.")] string processName)
    {
        // The checks run in a fixed order: license feature, platform support, both names, the
        // filename pattern and last the self-capture guard. The first one that fails decides the
        // error text.
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.ProcessLoopback))
            return "Error: ProcessLoopback feature is not enabled in this license.";

        if (!capture.IsSupported)
            return "Error: Process loopback requires Windows 10 build 19041 or later.";

        if (string.IsNullOrWhiteSpace(name))
            return "Error: Player name is required.";

        if (string.IsNullOrWhiteSpace(processName))
            return "Error: processName is required.";

        // Only a bare filename made of letters, digits, dots, underscores and hyphens and ending
        // in .exe passes. 'Spotify.exe' matches, while 'C:\Apps\Spotify.exe' fails on its colon
        // and backslashes.
        if (!System.Text.RegularExpressions.Regex.IsMatch(processName, @"^[A-Za-z0-9._-]+\.exe$"))
            return "Error: processName must be a bare executable filename (e.g. Spotify.exe).";

        // Capturing this application's own process would feed its output audio back into itself,
        // so that process name is refused.
        if (capture.IsSelfProcess(processName))
            return "Error: Cannot capture OBMENIA's own process; this would create an audio feedback loop.";

        var player = new Player(Guid.NewGuid(), name.Trim())
        {
            Type = SourceType.ProcessLoopback,
            ProcessName = processName
        };
        await playerManager.CreateAsync(player);
        // The player is started straight after it is stored, so capture begins without a separate
        // play command.
        await playerManager.PlayAsync(player.Id);

        return $"ProcessLoopback player '{player.Name}' created (ID: {player.Id}) targeting {processName}. " +
               $"Route it to zones with manage_routing.";
    }

    /// <summary>
    /// Creates a new player that receives audio from an AirPlay sender (iPhone/iPad/Mac).
    /// While started it appears in the AirPlay picker. Gated by the AirPlay license,
    /// which may cap how many AirPlay players exist at once.
    /// </summary>
    [McpServerTool(Name = "create_airplay_player", Title = "Create AirPlay Player", ReadOnly = false, Destructive = false), Description(
        "Creates a player that receives audio from an iPhone/iPad/Mac over AirPlay. While " +
        "started, it appears in the AirPlay picker under the advertised name. Requires the " +
        "AirPlay license feature; the number of AirPlay players may be capped by the license.")]
    [Authorize(Policy = "McpAdmin")]
    public static async Task<string> CreateAirPlayPlayer(
        IPlayerManager playerManager,
        LicenseManager licenseManager,
        [Description("Name for the new player (e.g. 'Bar AirPlay').")] string name,
        [Description("Name shown in the AirPlay picker. Defaults to the player name.")] string? airPlayName = null,
        [Description("Let the phone's volume slider drive the player volume. Default: false (the venue owns levels).")] bool followSenderVolume = false,
        [Description("Optional password senders must enter to connect to this endpoint. Default: none (open).")] string? password = null)
    {
        // The license feature is checked first, then the name, then the count limit, and the first
        // failure returns.
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.AirPlay))
            return "Error: AirPlay feature is not enabled in this license.";

        if (string.IsNullOrWhiteSpace(name))
            return "Error: Player name is required.";

        // The limit compares the manager's current AirPlay player count against its maximum, and
        // the refusal text comes from LicenseLimits built from that same maximum.
        if (!LicenseLimits.IsWithinAirPlayLimit(playerManager.MaxAirPlayPlayers, playerManager.AirPlayPlayerCount))
            return $"Error: {LicenseLimits.AirPlayLimitMessage(playerManager.MaxAirPlayPlayers)}.";

        // A blank airPlayName or password is stored as null rather than as an empty string. The
        // AirPlay name is trimmed, while the password is kept exactly as given.
        var player = new Player(Guid.NewGuid(), name.Trim())
        {
            Type = SourceType.AirPlay,
            AirPlayName = string.IsNullOrWhiteSpace(airPlayName) ? null : airPlayName.Trim(),
            AirPlayFollowSenderVolume = followSenderVolume,
            AirPlayPassword = string.IsNullOrWhiteSpace(password) ? null : password,
        };

        // An InvalidOperationException from CreateAsync becomes an error reply, and the player is
        // then never started; any other exception type propagates to the caller.
        try
        {
            await playerManager.CreateAsync(player);
        }
        catch (InvalidOperationException ex)
        {
            return $"Error: {ex.Message}";
        }

        await playerManager.PlayAsync(player.Id);

        // The reply uses the player's EffectiveAirPlayName rather than the raw airPlayName
        // argument, which may have been blank.
        return $"AirPlay player '{player.Name}' created (ID: {player.Id}), advertised as '{player.EffectiveAirPlayName}'. " +
               $"Route it to zones with manage_routing; audio arrives about 2 seconds behind the sender.";
    }
}
