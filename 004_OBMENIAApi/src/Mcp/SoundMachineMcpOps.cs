/*
 * Backs the SoundMachine MCP tools with permission checks, argument validation, lookups and reply
 * text. Each public operation first checks scope and arguments, then resolves either a player or
 * an account before it calls the catalog, the player service or the player manager. A player is
 * found by GUID, checked against the caller's scope, and must be of SoundMachine type. An account
 * is found by id or by name in the account store. Failures that IsSoundMachineError recognises
 * become "Error: " replies, while other exceptions propagate. The static StatusLine and StateText
 * format a player's state without touching any injected dependency.
 */
using System.Text;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.SoundMachine.Accounts;
using OBMENIA.SoundMachine.Catalog;

namespace OBMENIA.Api.Mcp;

/// <summary>
/// The operations behind the SoundMachine MCP tools: list the accounts, find
/// sources, point a player at one, rate the running track and create a player
/// for an account.
/// <para>
/// Every operation answers with a single string: the result, or an error
/// message.
/// </para>
/// </summary>
internal sealed class SoundMachineMcpOps
{
    /// <summary>
    /// Returned when the account store or the catalog was injected as null. Each operation checks
    /// only the dependency it is about to use.
    /// </summary>
    public const string NotAvailable = "Error: SoundMachine is not available on this platform.";
    /// <summary>
    /// Caps how many sources FindSourcesAsync writes out. The rest are counted in a closing line
    /// instead of being listed.
    /// </summary>
    public const int MaxResults = 25;

    private readonly IPlayerManager _playerManager;
    private readonly SoundMachinePlayerService _service;
    private readonly SoundMachineCatalog _catalog;
    private readonly ISmAccountStore _store;
    private readonly AppSettings _appSettings;

    public SoundMachineMcpOps(IPlayerManager playerManager, SoundMachinePlayerService service, SoundMachineCatalog catalog, ISmAccountStore store, AppSettings appSettings)
    {
        _playerManager = playerManager;
        _service = service;
        _catalog = catalog;
        _store = store;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Admin only. Each account gets one line with the names of the SoundMachine players linked to
    /// it and a count taken from SoundMachinePlayerRules.PlayersOn over all players. The count is
    /// shown against a fixed 10. For example, an account with players Lobby and Bar gives "- Main
    /// (main) — 2/10 players: Lobby, Bar (id: …)", assuming PlayersOn also counts 2.
    /// </summary>
    public async Task<string> ListAccountsAsync(ResourceScope scope, CancellationToken ct = default)
    {
        if (!scope.IsUnrestricted)
        {
            return "Error: Listing SoundMachine accounts requires an administrator.";
        }

        // The admin check comes first, so a non-admin gets the permission error even when the
        // store is unavailable.
        if (_store is null)
        {
            return NotAvailable;
        }

        IReadOnlyList<SmAccount> accounts = await _store.ListAsync(ct);
        if (accounts.Count == 0)
        {
            return "No SoundMachine accounts are configured. Add one in Settings → SoundMachine.";
        }

        IReadOnlyList<Player> players = await _playerManager.GetAllAsync(ct);
        StringBuilder builder = new();
        foreach (SmAccount account in accounts)
        {
            List<string> onIt = players
                .Where(p => p.Type == SourceType.SoundMachine && p.SoundMachineAccountId == account.Id)
                .Select(p => p.Name)
                .ToList();
            int count = SoundMachinePlayerRules.PlayersOn(account.Id, players);
            string names = onIt.Count == 0 ? "" : ": " + string.Join(", ", onIt);
            builder.AppendLine($"- {account.DisplayName} ({account.Username}) — {count}/{10} players{names} (id: {account.Id})");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Exactly one of playerId or account must be given. The checks run in a fixed order: kind,
    /// then the admin rule for account, then both given, then neither given, then catalog
    /// availability. So a non-admin who passes both gets the administrator error, not the "not
    /// both" error.
    /// </summary>
    public async Task<string> FindSourcesAsync(ResourceScope scope, string kind, string? playerId, string? account, string? query, CancellationToken ct = default)
    {
        if (!SoundMachinePlayerService.TryParseKind(kind, out SoundMachineSourceKind sourceKind))
        {
            return "Error: kind must be station, mix or schedule.";
        }

        bool hasPlayer = !string.IsNullOrWhiteSpace(playerId);
        bool hasAccount = !string.IsNullOrWhiteSpace(account);
        if (hasAccount && !scope.IsUnrestricted)
        {
            return "Error: Searching by account requires an administrator. Pass playerId instead.";
        }

        if (hasPlayer && hasAccount)
        {
            return "Error: Pass either playerId or account, not both.";
        }

        if (!hasPlayer && !hasAccount)
        {
            return "Error: Pass playerId (or, as an administrator, account).";
        }

        if (_catalog is null)
        {
            return NotAvailable;
        }

        Guid accountId;
        if (hasPlayer)
        {
            (Player? player, string? error) = await ResolveSmPlayerAsync(scope, playerId!, ct);
            if (player is null)
            {
                return error!;
            }

            // A SoundMachine player without an assigned account cannot be searched against,
            // because every catalog call is keyed by account id.
            if (player.SoundMachineAccountId is not { } playerAccount)
            {
                return $"Error: '{player.Name}' has no SoundMachine account; an administrator must assign one.";
            }
            accountId = playerAccount;
        }
        else
        {
            (SmAccount? found, string? error) = await ResolveAccountAsync(account!, ct);
            if (found is null)
            {
                return error!;
            }
            accountId = found.Id;
        }

        // An empty search returns the account's own sources.
        string? term = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        List<(string Id, string Name)> sources;
        try
        {
            // Stations use the catalog's own search when a term is given. Mixes and schedules are
            // always fetched in full and then filtered locally by a case-insensitive substring on
            // the name. The default arm handles schedule and any other parsed kind.
            sources = sourceKind switch
            {
                SoundMachineSourceKind.Station => (term is null
                        ? await _catalog.GetMyStationsAsync(accountId, ct)
                        : await _catalog.SearchStationsAsync(accountId, term, ct))
                    .Select(s => (s.Id, s.Name)).ToList(),
                SoundMachineSourceKind.Mix => FilterByName(await _catalog.GetMixesAsync(accountId, ct), term),
                _ => FilterByName(await _catalog.GetSchedulesAsync(accountId, ct), term),
            };
        }
        catch (Exception ex) when (IsSoundMachineError(ex))
        {
            // Only exception types accepted by IsSoundMachineError are turned into a reply here.
            // Anything else escapes to the caller.
            return "Error: " + ex.Message;
        }

        if (sources.Count == 0)
        {
            return $"No SoundMachine {Plural(sourceKind)} found.";
        }

        StringBuilder builder = new();
        // Example: 30 matches print the first 25 lines, followed by "…and 5 more; refine the
        // query."
        foreach ((string id, string name) in sources.Take(MaxResults))
        {
            builder.AppendLine($"- {sourceKind}: {name} (id: {id})");
        }

        if (sources.Count > MaxResults)
        {
            builder.AppendLine($"…and {sources.Count - MaxResults} more; refine the query.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Access is checked through ResolveSmPlayerAsync before any change. ChangeSourceAsync reports
    /// a rejected request as a non-null message rather than an exception.
    /// </summary>
    public async Task<string> SetSourceAsync(ResourceScope scope, string playerId, string kind, string sourceId, string? sourceName, CancellationToken ct = default)
    {
        (Player? player, string? error) = await ResolveSmPlayerAsync(scope, playerId, ct);
        if (player is null)
        {
            return error!;
        }

        try
        {
            string? problem = await _service.ChangeSourceAsync(player, kind, sourceId, sourceName, ct);
            if (problem is not null)
            {
                return "Error: " + problem;
            }
        }
        catch (Exception ex) when (IsSoundMachineError(ex))
        {
            return "Error: " + ex.Message;
        }

        // Reads the kind and source from the same player instance that was passed to
        // ChangeSourceAsync. It shows the source id when no name is set.
        return $"'{player.Name}' now plays {player.SoundMachineSourceKind} '{player.SoundMachineSourceName ?? player.SoundMachineSourceId}'.";
    }

    public async Task<string> LikeAsync(ResourceScope scope, string playerId, CancellationToken ct = default)
    {
        (Player? player, string? error) = await ResolveSmPlayerAsync(scope, playerId, ct);
        if (player is null)
        {
            return error!;
        }

        // The track name is captured before the toggle, so the reply names the track that was
        // current when the player was resolved.
        string track = TrackName(player);
        try
        {
            // The like is toggled, so a second call on a liked track removes the like. The
            // returned flag tells which of the two replies applies.
            bool liked = await _playerManager.ToggleSoundMachineLikeAsync(player.Id, ct);
            return liked
                ? $"Liked '{track}' on '{player.Name}'."
                : $"Removed the like from '{track}' on '{player.Name}'.";
        }
        catch (Exception ex) when (IsSoundMachineError(ex))
        {
            return "Error: " + ex.Message;
        }
    }

    public async Task<string> DislikeAsync(ResourceScope scope, string playerId, CancellationToken ct = default)
    {
        (Player? player, string? error) = await ResolveSmPlayerAsync(scope, playerId, ct);
        if (player is null)
        {
            return error!;
        }

        string track = TrackName(player);
        try
        {
            // Skipped false still means the dislike was recorded. Only the skip was refused, and
            // the reply says the track plays to its end.
            SoundMachineDislikeResult result = await _playerManager.DislikeSoundMachineTrackAsync(player.Id, ct);
            return result.Skipped
                ? $"Disliked and skipped '{track}' on '{player.Name}'."
                : $"Disliked '{track}' on '{player.Name}'; the skip limit is reached, so it finishes playing.";
        }
        catch (Exception ex) when (IsSoundMachineError(ex))
        {
            return "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Admin only. After resolving the account, all account ids and all existing players go to
    /// ValidateNew, which parses the kind and returns a message on any rule violation. Creation
    /// happens only when that message is null. The name is trimmed and the crossfade comes from the
    /// application's default setting.
    /// </summary>
    public async Task<string> CreatePlayerAsync(ResourceScope scope, string name, string account, string kind, string sourceId, string? sourceName, CancellationToken ct = default)
    {
        if (!scope.IsUnrestricted)
        {
            return "Error: Creating a SoundMachine player requires an administrator.";
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return "Error: name is required.";
        }

        if (_store is null)
        {
            return NotAvailable;
        }

        (SmAccount? resolved, string? accountError) = await ResolveAccountAsync(account, ct);
        if (resolved is null)
        {
            return accountError!;
        }

        IReadOnlyList<SmAccount> accounts = await _store.ListAsync(ct);
        List<Guid> knownIds = accounts.Select(a => a.Id).ToList();
        IReadOnlyList<Player> players = await _playerManager.GetAllAsync(ct);

        (SoundMachineSourceKind sourceKind, _, string? message) = SoundMachinePlayerService.ValidateNew(kind, resolved.Id, sourceId, knownIds, players);
        if (message is not null)
        {
            return "Error: " + message;
        }

        Player created = await _service.CreateAsync(name.Trim(), resolved.Id, sourceKind, sourceId, sourceName, _appSettings.DefaultCrossfadeDuration, ct);

        return $"Created SoundMachine player '{created.Name}' (ID: {created.Id}). Route it to zones with manage_routing and start it with control_playback play.";
    }

    /// <summary>One-line summary: kind, source, state, like, message and error.</summary>
    public static string StatusLine(Player player)
    {
        // Segments are joined with " · ". A null session state prints the enum's default (zero)
        // member rather than being omitted. Example: "SoundMachine: Station · Jazz · Playing ·
        // liked", where the name, Jazz, falls back to the source id when absent.
        StringBuilder builder = new("SoundMachine: ");
        builder.Append(player.SoundMachineSourceKind).Append(" · ")
            .Append(player.SoundMachineSourceName ?? player.SoundMachineSourceId).Append(" · ")
            .Append(player.SoundMachineState.GetValueOrDefault());
        if (player.SoundMachineTrackLiked)
        {
            builder.Append(" · liked");
        }

        if (player.SoundMachineTrackIsMessage)
        {
            builder.Append(" · message playing");
        }

        if (player.SoundMachineError is not null)
        {
            builder.Append(" · ").Append(player.SoundMachineError);
        }

        return builder.ToString();
    }

    /// <summary>A player's playback state in words — "Standby" names the reason instead of the bare enum.</summary>
    public static string StateText(Player player)
    {
        // Any state other than Standby is printed as its enum name. Only Standby gets a reason,
        // derived from the SoundMachine session state.
        if (player.State != PlaybackState.Standby)
        {
            return player.State.ToString();
        }

        return "Standby (" + StandbyReason(player.SoundMachineState) + ")";
    }

    /// <summary>
    /// A null state and any state not listed here both read as "waiting for network".
    /// </summary>
    private static string StandbyReason(SoundMachineSessionState? state) => state switch
    {
        SoundMachineSessionState.ServiceUnavailable => "service unavailable",
        SoundMachineSessionState.Connecting => "checking now",
        SoundMachineSessionState.Idle => "nothing scheduled",
        _ => "waiting for network",
    };

    /// <summary>
    /// A player outside the caller's scope gets the same "not found" reply as one that does not
    /// exist. The reply does not reveal whether the id is real.
    /// </summary>
    private async Task<(Player? Player, string? Error)> ResolvePlayerAsync(ResourceScope scope, string playerId, CancellationToken ct)
    {
        if (!Guid.TryParse(playerId, out Guid id))
        {
            return (null, "Error: Invalid player ID format. Expected a GUID.");
        }

        if (!scope.CanAccessPlayer(id))
        {
            return (null, $"Error: Player '{playerId}' not found.");
        }

        Player? player = await _playerManager.GetByIdAsync(id, ct);
        return player is null ? (null, $"Error: Player '{playerId}' not found.") : (player, null);
    }

    /// <summary>Resolves a player AND requires it to be a SoundMachine one.</summary>
    private async Task<(Player? Player, string? Error)> ResolveSmPlayerAsync(ResourceScope scope, string playerId, CancellationToken ct)
    {
        (Player? player, string? error) = await ResolvePlayerAsync(scope, playerId, ct);
        if (player is null)
        {
            return (null, error);
        }

        return player.Type == SourceType.SoundMachine
            ? (player, null)
            : (null, $"Error: '{player.Name}' is not a SoundMachine player.");
    }

    /// <summary>
    /// A key that parses as a GUID is matched only against account ids, never against names.
    /// Otherwise the key is compared case-insensitively with each account's trimmed display name
    /// and username. Example: "studio" matching one account's display name "Studio " and another's
    /// username "STUDIO" yields the ambiguity error.
    /// </summary>
    private async Task<(SmAccount? Account, string? Error)> ResolveAccountAsync(string account, CancellationToken ct)
    {
        IReadOnlyList<SmAccount> accounts = await _store.ListAsync(ct);
        string key = account.Trim();

        List<SmAccount> matches = Guid.TryParse(key, out Guid id)
            ? accounts.Where(a => a.Id == id).ToList()
            : accounts.Where(a => string.Equals(a.DisplayName.Trim(), key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Username.Trim(), key, StringComparison.OrdinalIgnoreCase)).ToList();

        return matches.Count switch
        {
            0 => (null, $"Error: SoundMachine account '{account}' not found."),
            1 => (matches[0], null),
            _ => (null, $"Error: '{account}' matches several accounts; use the account id."),
        };
    }

    /// <summary>
    /// Used only in the empty-result reply. Any kind other than station or mix is called
    /// "schedules".
    /// </summary>
    private static string Plural(SoundMachineSourceKind kind) => kind switch
    {
        SoundMachineSourceKind.Station => "stations",
        SoundMachineSourceKind.Mix => "mixes",
        _ => "schedules",
    };

    /// <summary>
    /// Falls back to a generic phrase when no current track is known, so replies still read as a
    /// sentence.
    /// </summary>
    private static string TrackName(Player player) => player.CurrentTrack ?? "the current song";

    /// <summary>
    /// Failures the tools report as an error message instead of throwing.
    /// </summary>
    private static bool IsSoundMachineError(Exception ex)
        => ex is SoundMachineActionUnavailableException or SoundMachineSkipNotAllowedException
            or InvalidOperationException or SoundMachineException;

    /// <summary>Maps the sources to (id, name), narrowed by the search term when there is one.</summary>
    internal static List<(string Id, string Name)> FilterByName(IReadOnlyList<SmSource> items, string? q)
        => items.Where(s => q is null || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(s => (s.Id, s.Name)).ToList();
}
