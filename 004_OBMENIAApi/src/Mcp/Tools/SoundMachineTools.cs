/*
 * Exposes SoundMachine audio operations as MCP tools: listing accounts, finding stations, mixes
 * and schedules, switching a player's source, liking or disliking the current song, and creating
 * players. Every tool follows the same three steps. First the license gate is checked, and any
 * message it returns becomes the result. Then the caller's resource scope is resolved from the
 * request user and the workspace manager. Finally a freshly built SoundMachineMcpOps does the work
 * and supplies the text reply. The class keeps no state of its own; everything reaches it through
 * method parameters and the service provider.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Licensing.Services;
using LicenseManager = OBMENIA.Licensing.Services.LicenseManager;
using OBMENIA.SoundMachine.Accounts;
using OBMENIA.SoundMachine.Catalog;
using ModelContextProtocol.Server;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// SoundMachine demand-services audio (requires the SoundMachine license module). Finding sources
/// and changing what a player plays needs operator access; listing accounts and creating a player
/// need admin access.
/// </summary>
[McpServerToolType]
public sealed class SoundMachineTools
{
    /// <summary>
    /// The hints mark this tool read-only and idempotent, so clients may repeat it freely. It
    /// requires the Admin policy, while the source-finding, source-changing and like/dislike tools
    /// below only require Operator.
    /// </summary>
    [McpServerTool(Name = "list_soundmachine_accounts", Title = "List SoundMachine Accounts",
        Destructive = false, ReadOnly = true, Idempotent = true)]
    [Authorize(Policy = McpAuthorizationPolicies.Admin)]
    [Description("Lists the SoundMachine accounts configured in OBMENIA with their id, how many players " +
        "use each (an account allows up to 10) and those players' names. Use an account's id, display " +
        "name or username with create_soundmachine_player or find_soundmachine_sources.")]
    public static async Task<string> ListSoundMachineAccounts(RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request, IServiceProvider services, LicenseManager licenseManager, IWorkspaceManager workspaceManager, CancellationToken cancellationToken = default)
    {
        // The gate returns null when the call may proceed. Any non-null string is returned as the
        // tool's reply, and nothing below runs, so scope resolution and service lookups are
        // skipped for a blocked call. Every tool in this class repeats this pattern.
        string? gate = McpSoundMachineGate.Check(licenseManager); if (gate is not null) return gate;
        // The scope comes from the authenticated request user and the workspace manager. It is
        // handed to every ops call, so the ops object, not this class, decides which accounts and
        // players the caller can reach.
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager, cancellationToken);
        // The listing text is produced entirely by the ops object and returned unchanged.
        return await Ops(services).ListAccountsAsync(scope, cancellationToken);
    }

    /// <summary>
    /// The description is what the client sees. The 25-result cap and the choice between playerId
    /// and account that it mentions are not checked in this method.
    /// </summary>
    [McpServerTool(Name = "find_soundmachine_sources", Title = "Find SoundMachine Sources",
        Destructive = false, ReadOnly = true, Idempotent = true)]
    [Authorize(Policy = McpAuthorizationPolicies.Operator)]
    [Description("Finds SoundMachine stations, mixes or weekly schedules that a SoundMachine player " +
        "can play, with their ids for set_soundmachine_source. Pass playerId to browse that player's " +
        "account; administrators may pass account instead. Stations: without a query lists the account's " +
        "own stations, with a query searches all stations. Mixes and schedules: the account's list, " +
        "filtered by the query. At most 25 results are shown.")]
    public static async Task<string> FindSoundMachineSources(RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request, IServiceProvider services, LicenseManager licenseManager, IWorkspaceManager workspaceManager,
        [Description("What to find: 'station', 'mix' or 'schedule'.")] string kind,
        [Description("A SoundMachine player ID (GUID); its account is browsed. Use get_system_status to discover player IDs.")] string? playerId = null,
        [Description("Administrators only, instead of playerId: a SoundMachine account id, display name or username (see list_soundmachine_accounts).")] string? account = null,
        [Description("Optional text to search for (station search, or a name filter for mixes and schedules).")] string? query = null,
        CancellationToken cancellationToken = default)
    {
        string? gate = McpSoundMachineGate.Check(licenseManager); if (gate is not null) return gate;
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager, cancellationToken);
        // kind, playerId, account and query are forwarded exactly as received, including nulls.
        // Picking between playerId and account is left to FindSourcesAsync.
        return await Ops(services).FindSourcesAsync(scope, kind, playerId, account, query, cancellationToken);
    }

    /// <summary>
    /// The tool is not read-only because it changes what a player plays. Idempotent is left unset,
    /// unlike the listing and finding tools.
    /// </summary>
    [McpServerTool(Name = "set_soundmachine_source", Title = "Set SoundMachine Source",
        Destructive = false, ReadOnly = false)]
    [Authorize(Policy = McpAuthorizationPolicies.Operator)]
    [Description("Changes what a SoundMachine player plays: a station, mix or weekly schedule from " +
        "find_soundmachine_sources. If the player is playing, the new source starts now (this does not count as a skip).")]
    public static async Task<string> SetSoundMachineSource(RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request, IServiceProvider services, LicenseManager licenseManager, IWorkspaceManager workspaceManager,
        [Description("The SoundMachine player ID (GUID). Use get_system_status to discover player IDs.")] string playerId,
        [Description("The source kind: 'station', 'mix' or 'schedule'.")] string kind,
        [Description("The source id from find_soundmachine_sources.")] string sourceId,
        [Description("Optional source name to display (from find_soundmachine_sources).")] string? sourceName = null,
        CancellationToken cancellationToken = default)
    {
        string? gate = McpSoundMachineGate.Check(licenseManager); if (gate is not null) return gate;
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager, cancellationToken);
        // The player id and source id arrive as strings and are handed over without parsing here.
        // sourceName is optional and only forwarded.
        return await Ops(services).SetSourceAsync(scope, playerId, kind, sourceId, sourceName, cancellationToken);
    }

    /// <summary>
    /// Marked non-idempotent because the action toggles: a second identical call removes the like
    /// that the first one added.
    /// </summary>
    [McpServerTool(Name = "soundmachine_like", Title = "Like SoundMachine Song", Destructive = false,
        ReadOnly = false, Idempotent = false)]
    [Authorize(Policy = McpAuthorizationPolicies.Operator)]
    [Description("Likes the song a SoundMachine player is playing, or removes the like if it is already " +
        "liked (a toggle). Not available while a message is playing.")]
    public static async Task<string> SoundMachineLike(RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request, IServiceProvider services, LicenseManager licenseManager, IWorkspaceManager workspaceManager,
        [Description("The SoundMachine player ID (GUID). Use get_system_status to discover player IDs.")] string playerId,
        CancellationToken cancellationToken = default)
    {
        string? gate = McpSoundMachineGate.Check(licenseManager); if (gate is not null) return gate;
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager, cancellationToken);
        // The ops object reads the player's current song. This method passes only the scope and
        // player id.
        return await Ops(services).LikeAsync(scope, playerId, cancellationToken);
    }

    /// <summary>
    /// Destructive is true here, unlike the like tool, because a dislike keeps the song from
    /// playing again on the account and may skip it.
    /// </summary>
    [McpServerTool(Name = "soundmachine_dislike", Title = "Dislike SoundMachine Song", Destructive = true,
        ReadOnly = false, Idempotent = false)]
    [Authorize(Policy = McpAuthorizationPolicies.Operator)]
    [Description("Dislikes the song a SoundMachine player is playing: SoundMachine will not play it " +
        "again on this account, and it is skipped if the skip limit (6 per hour) allows; otherwise it " +
        "finishes playing. Not available while a message is playing.")]
    public static async Task<string> SoundMachineDislike(RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request, IServiceProvider services, LicenseManager licenseManager, IWorkspaceManager workspaceManager,
        [Description("The SoundMachine player ID (GUID). Use get_system_status to discover player IDs.")] string playerId,
        CancellationToken cancellationToken = default)
    {
        string? gate = McpSoundMachineGate.Check(licenseManager); if (gate is not null) return gate;
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager, cancellationToken);
        // Whether the skip happens under the hourly limit is decided inside DislikeAsync; the
        // resulting text is returned as is.
        return await Ops(services).DislikeAsync(scope, playerId, cancellationToken);
    }

    /// <summary>
    /// Admin-only, like account listing, since a new player takes one of an account's limited
    /// player slots.
    /// </summary>
    [McpServerTool(Name = "create_soundmachine_player", Title = "Create SoundMachine Player",
        Destructive = false, ReadOnly = false)]
    [Authorize(Policy = McpAuthorizationPolicies.Admin)]
    [Description("Creates a SoundMachine player on an account (up to 10 players per account) playing a " +
        "station, mix or weekly schedule from find_soundmachine_sources. Route it to zones with " +
        "manage_routing, then start it with control_playback play.")]
    public static async Task<string> CreateSoundMachinePlayer(RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request, IServiceProvider services, LicenseManager licenseManager, IWorkspaceManager workspaceManager,
        [Description("Name for the new player (e.g. 'Lobby Music').")] string name,
        [Description("The SoundMachine account: id, display name or username (see list_soundmachine_accounts).")] string account,
        [Description("The source kind: 'station', 'mix' or 'schedule'.")] string kind,
        [Description("The source id from find_soundmachine_sources.")] string sourceId,
        [Description("Optional source name to display (from find_soundmachine_sources).")] string? sourceName = null,
        CancellationToken cancellationToken = default)
    {
        string? gate = McpSoundMachineGate.Check(licenseManager); if (gate is not null) return gate;
        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager, cancellationToken);
        // This call only creates the player. Routing to zones and starting playback are separate
        // tools, as the description tells the client.
        return await Ops(services).CreatePlayerAsync(scope, name, account, kind, sourceId, sourceName, cancellationToken);
    }

    /// <summary>
    /// A new ops instance is built on each call. GetRequiredService throws when the player manager,
    /// player service or AppSettings is not registered. GetService instead yields null for the
    /// catalog and account store, so SoundMachineMcpOps receives null for those when they are
    /// absent.
    /// </summary>
    private static SoundMachineMcpOps Ops(IServiceProvider services) =>
        new(services.GetRequiredService<IPlayerManager>(),
            services.GetRequiredService<SoundMachinePlayerService>(),
            services.GetService<SoundMachineCatalog>(),
            services.GetService<ISmAccountStore>(),
            services.GetRequiredService<AppSettings>());
}
