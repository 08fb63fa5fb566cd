/*
 * Maps the /api/auth routes for status, login, logout and workspace lock, and each handler gets
 * its settings, request auth context and managers as injected parameters. Login checks credentials
 * through the user manager, creates a session and returns its token. Logout and lock then act on
 * sessions through the same manager. Status and login both describe the user with player and zone
 * assignments from GetAssignmentsForUser, which reads the current workspace for non-admins. Status
 * and login read whether auth is enabled from AppSettings, while lock reads it from the auth
 * context.
 */
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using Microsoft.AspNetCore.Mvc;
using UserRole = OBMENIA.Core.Domain.Enums.UserRole;

namespace OBMENIA.Api.Endpoints;

public static class AuthEndpoints
{
    /// <summary>
    /// Extension method on the app's route builder. Every route shares the group prefix and the
    /// "Auth" tag. The Produces calls only add response metadata and do not enforce anything.
    /// </summary>
    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/auth").WithTags("Auth");

        group.MapGet("/status", GetStatus)
            .WithName("AuthStatus")
            .WithSummary("Get authentication status")
            .Produces<AuthStatusResponse>();

        group.MapPost("/login", Login)
            .WithName("Login")
            .WithSummary("Login with username and password")
            .Produces<LoginResponse>()
            .Produces<ProblemDetails>(401);

        group.MapPost("/logout", Logout)
            .WithName("Logout")
            .WithSummary("Logout and invalidate session")
            .Produces(200)
            .Produces(401);

        group.MapPost("/lock", Lock)
            .WithName("LockWorkspace")
            .WithSummary("Lock the UI (admin only, invalidates current session)")
            .Produces(200)
            .Produces(401)
            .Produces(403);
    }

    private static Task<Microsoft.AspNetCore.Http.HttpResults.Ok<AuthStatusResponse>> GetStatus(
        AuthContext authContext,
        AppSettings settings,
        IWorkspaceManager workspaceManager)
    {
        // User stays null, and LoggedIn is false, whenever auth is disabled, even if the context
        // reports an authenticated caller.
        AuthUserInfo? user = null;
        if (authContext.IsAuthenticated && settings.AuthEnabled)
        {
            var (playerIds, zoneIds) = GetAssignmentsForUser(
                workspaceManager, authContext.Username, authContext.Role);
            // Assignments are looked up by the context's username and role, so they follow the
            // same admin and case rules as at login.
            user = new AuthUserInfo
            {
                Id = authContext.UserId,
                Username = authContext.Username,
                Role = authContext.Role.ToString(),
                AssignedPlayerIds = playerIds,
                AssignedZoneIds = zoneIds,
                HiddenFeatures = authContext.HiddenFeatures.ToList()
            };
        }

        var response = new AuthStatusResponse
        {
            AuthEnabled = settings.AuthEnabled,
            LoggedIn = authContext.IsAuthenticated && settings.AuthEnabled,
            User = user
        };
        // The work is synchronous, so the result is wrapped in a task that has already completed.
        return Task.FromResult(Microsoft.AspNetCore.Http.TypedResults.Ok(response));
    }

    private static async Task<Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.Ok<LoginResponse>,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult>> Login(
        [FromBody] LoginRequest request,
        AppSettings settings,
        IUserManager userManager,
        IWorkspaceManager workspaceManager)
    {
        // With auth disabled no session is issued, and login answers 401, the same as for wrong
        // credentials.
        if (!settings.AuthEnabled)
        {
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        }

        var user = await userManager.ValidateCredentialsAsync(request.Username, request.Password);
        // A null user covers any failed validation, and the response does not say whether the
        // username or the password was wrong.
        if (user is null)
        {
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        }

        // The session is created only after validation succeeds, and its token goes back to the
        // client in the response.
        var session = userManager.CreateSession(user);
        var (playerIds, zoneIds) = GetAssignmentsForUser(workspaceManager, user.Username, user.Role);

        // For admins the hidden-feature list is always empty here, whatever is stored on the user.
        var response = new LoginResponse
        {
            Token = session.Token,
            User = new AuthUserInfo
            {
                Id = user.Id,
                Username = user.Username,
                Role = user.Role.ToString(),
                AssignedPlayerIds = playerIds,
                AssignedZoneIds = zoneIds,
                HiddenFeatures = user.Role == UserRole.Admin ? [] : user.HiddenFeatures
            }
        };
        return Microsoft.AspNetCore.Http.TypedResults.Ok(response);
    }

    private static Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.Ok,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult> Logout(
        AuthContext authContext,
        IUserManager userManager)
    {
        // Both checks are needed: an authenticated context with no session token has nothing to
        // pass to InvalidateSession, so it also gets 401.
        if (!authContext.IsAuthenticated || authContext.SessionToken is null)
        {
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        }

        userManager.InvalidateSession(authContext.SessionToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok();
    }

    private static Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.Ok,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult,
        Microsoft.AspNetCore.Http.HttpResults.StatusCodeHttpResult> Lock(
        AuthContext authContext,
        IUserManager userManager)
    {
        // When the context says auth is disabled, lock succeeds without touching any session.
        if (!authContext.AuthEnabled)
        {
            return Microsoft.AspNetCore.Http.TypedResults.Ok();
        }

        if (!authContext.IsAuthenticated)
        {
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        }

        // Authenticated non-admins get a bare 403 status code with no problem-details body.
        if (!authContext.IsAdmin)
        {
            return Microsoft.AspNetCore.Http.TypedResults.StatusCode(403);
        }

        // Calls InvalidateAllSessions, whereas Logout invalidates only the caller's token.
        userManager.InvalidateAllSessions();
        return Microsoft.AspNetCore.Http.TypedResults.Ok();
    }

    internal static (List<Guid> PlayerIds, List<Guid> ZoneIds) GetAssignmentsForUser(
        IWorkspaceManager workspaceManager, string username, UserRole role)
    {
        // Admins get empty lists without loading the workspace, which looks the same as a
        // non-admin with no assignment.
        if (role == UserRole.Admin)
        {
            return ([], []);
        }

        // Waits synchronously for the current workspace, so this helper can also be called from
        // the synchronous GetStatus.
        var workspace = workspaceManager.GetCurrentAsync().GetAwaiter().GetResult();
        // Usernames match ignoring case, and the first match wins; for example, a login as "Alice"
        // picks an assignment stored for "alice".
        var assignment = workspace.Assignments
            .FirstOrDefault(a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

        if (assignment is null)
        {
            return ([], []);
        }

        // ToList gives the caller new lists rather than the workspace's own collections.
        return (assignment.AssignedPlayerIds.ToList(), assignment.AssignedZoneIds.ToList());
    }
}
