using System.Security.Claims;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Auth;

/// <summary>
/// Fills <see cref="AuthContext"/> and HttpContext.User for each request. The caller is found by
/// the session token from login ("Authorization: Bearer &lt;token&gt;"), else by the X-API-Key
/// header, else by the <c>apiKey</c> query parameter (EventSource cannot send headers). With auth
/// off the caller is an authenticated admin. The principal carries name and role claims, which the
/// MCP role policies and <see cref="ResourceScope"/> read.
/// </summary>
public sealed class AuthMiddleware(RequestDelegate next)
{
    public const string ApiKeyHeader = "X-API-Key";
    public const string ApiKeyQueryParameter = "apiKey";

    public async Task InvokeAsync(HttpContext context, AuthContext auth, AppSettings settings, IUserManager userManager)
    {
        if (!settings.AuthEnabled)
        {
            await SignInAsync(context, auth, false, Guid.Empty, "admin", UserRole.Admin, null, []);
        }
        else if (BearerToken(context.Request) is { } token
                 && userManager.GetSession(token) is { } session
                 && await userManager.GetByIdAsync(session.UserId) is { IsEnabled: true } sessionUser)
        {
            await SignInAsync(context, auth, true, session.UserId, session.Username, session.Role, token,
                HiddenFor(session.Role, sessionUser));
        }
        else if (ApiKey(context.Request) is { } apiKey
                 && await userManager.GetByApiKeyAsync(apiKey) is { } keyUser)
        {
            await SignInAsync(context, auth, true, keyUser.Id, keyUser.Username, keyUser.Role, null,
                HiddenFor(keyUser.Role, keyUser));
        }
        else
        {
            auth.SetAnonymous(settings.AuthEnabled);
        }

        await next(context);
    }

    private static async Task SignInAsync(HttpContext context, AuthContext auth, bool authEnabled,
        Guid userId, string username, UserRole role, string? token, IEnumerable<string> hidden)
    {
        var principal = new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
            new Claim(ClaimTypes.Name, username),
            new Claim(ClaimTypes.Role, role.ToString()),
        ], "OBMENIA"));
        context.User = principal;

        var scope = await ResourceScope.ResolveAsync(
            principal, context.RequestServices.GetRequiredService<IWorkspaceManager>(), context.RequestAborted);
        auth.SignIn(authEnabled, userId, username, role, token, hidden, scope);
    }

    // Admins see every feature, as the login response reports.
    private static IEnumerable<string> HiddenFor(UserRole role, User user) =>
        role == UserRole.Admin ? [] : user.HiddenFeatures;

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? NullIfEmpty(header["Bearer ".Length..].Trim())
            : null;
    }

    private static string? ApiKey(HttpRequest request) =>
        NullIfEmpty(request.Headers[ApiKeyHeader].ToString())
        ?? NullIfEmpty(request.Query[ApiKeyQueryParameter].ToString());

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
