using OBMENIA.Core.Abstractions;
using System.Security.Claims;

namespace OBMENIA.Api.Auth;

/// <summary>
/// Determines whether the current authenticated user is allowed to operate
/// on specific resources (players and zones) based on workspace assignments.
///
/// Admins are unrestricted — they see and can operate on everything.
/// Operators and Viewers are subject to workspace assignment checks:
///   - If no assignment exists for the user in the active workspace → empty scope (no access)
///   - If assignment exists → only can access the explicitly listed players/zones
/// </summary>
public sealed class ResourceScope
{
    /// <summary>
    /// A null set means no filtering at all; an empty set means nothing is accessible. The two must
    /// stay distinct.
    /// </summary>
    private readonly HashSet<Guid>? _playerIds;
    private readonly HashSet<Guid>? _zoneIds;

    private ResourceScope(HashSet<Guid>? playerIds, HashSet<Guid>? zoneIds)
    {
        _playerIds = playerIds;
        _zoneIds   = zoneIds;
    }

    /// <summary>
    /// Grants the listed players and no zones; duplicate ids collapse in the set.
    /// </summary>
    internal static ResourceScope ForPlayers(params Guid[] playerIds)
    {
        var set = new HashSet<Guid>();
        foreach (var id in playerIds) set.Add(id);
        return new ResourceScope(set, new HashSet<Guid>());
    }

    /// <summary>Unrestricted scope for admins — no filtering.</summary>
    public static ResourceScope Unrestricted { get; } = new(null, null);

    /// <summary>
    /// Only the player set is checked, so it relies on both sets being null together, as
    /// Unrestricted is the only null-producing path.
    /// </summary>
    public bool IsUnrestricted => _playerIds is null;

    public bool CanAccessPlayer(Guid playerId) =>
        _playerIds is null || _playerIds.Contains(playerId);

    public bool CanAccessZone(Guid zoneId) =>
        _zoneIds is null || _zoneIds.Contains(zoneId);

    /// <summary>Filter a collection of items to only those whose player the user can access.</summary>
    public IEnumerable<T> FilterPlayers<T>(IEnumerable<T> items, Func<T, Guid> idSelector) =>
        _playerIds is null ? items : items.Where(x => _playerIds.Contains(idSelector(x)));

    /// <summary>Filter a collection of items to only those whose zone the user can access.</summary>
    public IEnumerable<T> FilterZones<T>(IEnumerable<T> items, Func<T, Guid> idSelector) =>
        _zoneIds is null ? items : items.Where(x => _zoneIds.Contains(idSelector(x)));

    /// <summary>
    /// Resolve the scope for the current HTTP request user.
    /// Looks up the active workspace's assignment for the authenticated user.
    /// </summary>
    public static async Task<ResourceScope> ResolveAsync(
        ClaimsPrincipal? user,
        IWorkspaceManager workspaceManager,
        CancellationToken cancellationToken = default)
    {
        // Admins are unrestricted
        var role = user?.FindFirst(ClaimTypes.Role)?.Value;
        // A user with no role claim gets an empty scope rather than an error, which denies
        // everything.
        if (role is null)
            return new ResourceScope([], []);
        // Only the first role claim is read, so a user holding several roles is judged by
        // whichever comes first.
        if (role == "Admin")
            return Unrestricted;

        // Usernames are the join key to workspace assignments, so a missing name cannot be matched
        // and is denied.
        var username = user?.FindFirst(ClaimTypes.Name)?.Value;
        if (string.IsNullOrEmpty(username))
            return new ResourceScope([], []);

        var workspace = await workspaceManager.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        // Matching ignores case, and if several assignments match, only the first is used.
        var assignment = workspace.Assignments.FirstOrDefault(
            a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

        if (assignment is null)
            return new ResourceScope([], []); // no assignment = no access

        // Copying into fresh sets isolates the scope from later changes to the assignment lists
        // and gives constant-time lookups.
        var playerSet = new HashSet<Guid>();
        foreach (var id in assignment.AssignedPlayerIds) playerSet.Add(id);
        var zoneSet = new HashSet<Guid>();
        foreach (var id in assignment.AssignedZoneIds) zoneSet.Add(id);

        return new ResourceScope(playerSet, zoneSet);
    }
}
