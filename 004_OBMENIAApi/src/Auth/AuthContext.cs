using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Auth;

/// <summary>
/// The caller of the current request, filled by <see cref="AuthMiddleware"/> (scoped).
/// With auth off every caller is an authenticated admin. Require* return true when the
/// request must be refused (401 for RequireAuth, 403 for the role checks).
/// </summary>
public sealed class AuthContext
{
    private ResourceScope _scope = ResourceScope.ForPlayers();

    public bool AuthEnabled { get; private set; }
    public bool IsAuthenticated { get; private set; }
    public Guid UserId { get; private set; }
    public string Username { get; private set; } = string.Empty;
    public UserRole Role { get; private set; }
    /// <summary>The session token the request came with; null for API-key and auth-off callers.</summary>
    public string? SessionToken { get; private set; }
    public IEnumerable<string> HiddenFeatures { get; private set; } = [];

    public bool IsAdmin => IsAuthenticated && Role == UserRole.Admin;
    public bool IsOperatorOrAbove => IsAuthenticated && Role is UserRole.Admin or UserRole.Operator;

    public bool RequireAuth() => !IsAuthenticated;
    public bool RequireAdmin() => !IsAdmin;
    public bool RequireOperator() => !IsOperatorOrAbove;

    public bool CanAccessPlayer(Guid playerId) => IsAuthenticated && _scope.CanAccessPlayer(playerId);
    public bool CanAccessZone(Guid zoneId) => IsAuthenticated && _scope.CanAccessZone(zoneId);
    public bool CanControlPlayer(Guid playerId) => IsOperatorOrAbove && _scope.CanAccessPlayer(playerId);
    public bool CanControlZone(Guid zoneId) => IsOperatorOrAbove && _scope.CanAccessZone(zoneId);
    public bool CanRoute(Guid playerId, Guid zoneId) => CanControlPlayer(playerId) && CanControlZone(zoneId);

    public IEnumerable<T> FilterPlayers<T>(IEnumerable<T> items, Func<T, Guid> idSelector) =>
        IsAuthenticated ? _scope.FilterPlayers(items, idSelector) : [];

    public IEnumerable<T> FilterZones<T>(IEnumerable<T> items, Func<T, Guid> idSelector) =>
        IsAuthenticated ? _scope.FilterZones(items, idSelector) : [];

    internal void SignIn(bool authEnabled, Guid userId, string username, UserRole role,
        string? sessionToken, IEnumerable<string> hiddenFeatures, ResourceScope scope)
    {
        AuthEnabled = authEnabled;
        IsAuthenticated = true;
        UserId = userId;
        Username = username;
        Role = role;
        SessionToken = sessionToken;
        HiddenFeatures = hiddenFeatures;
        _scope = scope;
    }

    internal void SetAnonymous(bool authEnabled) => AuthEnabled = authEnabled;
}
