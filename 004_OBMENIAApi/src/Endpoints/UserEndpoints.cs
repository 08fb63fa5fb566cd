/*
 * Exposes user administration over HTTP under /api/users: listing, creating, updating and deleting
 * accounts, changing passwords, and reading or regenerating API keys. Each handler first checks
 * the caller's AuthContext, then validates input, then delegates the change to IUserManager.
 * Boolean or null results from the manager are turned into 404 or 400 responses. Successful
 * deletes and key regenerations also call McpConnectionPublisher. User entities are turned into
 * responses by MapToResponse, which masks the key; only GetApiKey and RegenerateApiKey return a
 * full key.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Mcp;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Endpoints;

public static class UserEndpoints
{
    /// <summary>
    /// The :guid route constraint means a non-GUID id matches no route here at all. The Produces
    /// calls only describe responses for API metadata; they do not restrict what a handler returns.
    /// </summary>
    public static void MapUserEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/users")
            .WithTags("Users");

        group.MapGet("", GetUsers)
            .WithName("GetUsers")
            .WithSummary("List all users (admin only)")
            .Produces<UserResponse[]>()
            .Produces(401)
            .Produces(403);

        group.MapPost("", CreateUser)
            .WithName("CreateUser")
            .WithSummary("Create a new user (admin only)")
            .Produces<UserResponse>(201)
            .Produces<ProblemDetails>(400)
            .Produces(401)
            .Produces(403);

        group.MapPut("/{id:guid}", UpdateUser)
            .WithName("UpdateUser")
            .WithSummary("Update user role/enabled state (admin only)")
            .Produces<UserResponse>(200)
            .Produces<ProblemDetails>(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        group.MapDelete("/{id:guid}", DeleteUser)
            .WithName("DeleteUser")
            .WithSummary("Delete a user (admin only, can't delete last admin)")
            .Produces(204)
            .Produces<ProblemDetails>(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        group.MapPut("/{id:guid}/password", ChangePassword)
            .WithName("ChangePassword")
            .WithSummary("Change a user's password (admin or self)")
            .Produces(200)
            .Produces<ProblemDetails>(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        group.MapPost("/{id:guid}/regenerate-key", RegenerateApiKey)
            .WithName("RegenerateApiKey")
            .WithSummary("Regenerate API key for a user (admin only)")
            .Produces<RegenerateApiKeyResponse>()
            .Produces(401)
            .Produces(403)
            .Produces(404);

        group.MapGet("/{id:guid}/api-key", GetApiKey)
            .WithName("GetApiKey")
            .WithSummary("Get the full API key for a user (admin only)")
            .Produces<RegenerateApiKeyResponse>()
            .Produces(401)
            .Produces(403)
            .Produces(404);
    }

    private static async Task<Results<Ok<UserResponse[]>, UnauthorizedHttpResult, StatusCodeHttpResult>> GetUsers(
        AuthContext authContext, IUserManager userManager)
    {
        // Runs before the admin check, so with auth enabled an anonymous caller gets 401 rather
        // than 403. With auth disabled, an unauthenticated caller is not stopped here, and only
        // IsAdmin decides whether they proceed.
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();

        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var users = await userManager.GetAllAsync();
        return TypedResults.Ok(users.Select(MapToResponse).ToArray());
    }

    private static async Task<Results<Created<UserResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> CreateUser(
        [FromBody] CreateUserRequest request, AuthContext authContext, IUserManager userManager)
    {
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();

        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Rules are checked in order and the first failure is returned, so a request with a bad
        // username and a bad password reports only the username.
        if (string.IsNullOrWhiteSpace(request.Username) || request.Username.Length < 2)
            return TypedResults.BadRequest("Username must be at least 2 characters");

        if (string.IsNullOrWhiteSpace(request.Password) || request.Password.Length < 4)
            return TypedResults.BadRequest("Password must be at least 4 characters");

        // Parsing ignores case, so "viewer" and "Viewer" both give UserRole.Viewer.
        if (!Enum.TryParse<UserRole>(request.Role, ignoreCase: true, out var role))
            return TypedResults.BadRequest("Invalid role. Must be Admin, Operator, or Viewer");

        var user = await userManager.CreateAsync(request.Username, request.Password, role);
        // A null result from CreateAsync is always reported as a duplicate username.
        if (user is null)
            return TypedResults.BadRequest($"Username '{request.Username}' already exists");

        // The Location header is built from the stored user's Id, e.g. /api/users/{guid}.
        return TypedResults.Created($"/api/users/{user.Id}", MapToResponse(user));
    }

    private static async Task<Results<Ok<UserResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult, NotFound>> UpdateUser(
        Guid id, [FromBody] UpdateUserRequest request, AuthContext authContext, IUserManager userManager)
    {
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();

        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // A null Role in the request leaves the role unchanged; IsEnabled and HiddenFeatures are
        // passed to the manager as given.
        UserRole? role = null;
        if (request.Role is not null)
        {
            if (!Enum.TryParse<UserRole>(request.Role, ignoreCase: true, out var parsed))
                return TypedResults.BadRequest("Invalid role. Must be Admin, Operator, or Viewer");
            role = parsed;
        }

        var success = await userManager.UpdateAsync(id, role, request.IsEnabled, request.HiddenFeatures);
        if (!success)
        {
            // Check if user exists
            var existing = await userManager.GetByIdAsync(id);
            if (existing is null)
                return TypedResults.NotFound();

            return TypedResults.BadRequest("Cannot demote or disable the last admin");
        }

        // The user is read again after the update so the response shows the stored state. The
        // null-forgiving operator relies on the user still existing after a successful update.
        var updated = await userManager.GetByIdAsync(id);
        return TypedResults.Ok(MapToResponse(updated!));
    }

    internal static async Task<Results<NoContent, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult, NotFound>> DeleteUser(
        Guid id, AuthContext authContext, IUserManager userManager, McpConnectionPublisher publisher)
    {
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();

        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Checked before DeleteAsync, so an admin's own account is never passed to the manager
        // from this route.
        if (authContext.UserId == id)
            return TypedResults.BadRequest("Cannot delete your own account");

        var success = await userManager.DeleteAsync(id);
        if (!success)
        {
            // Same pattern as UpdateUser: a missing user gives 404, and any other failure is
            // reported as the last-admin rule.
            var existing = await userManager.GetByIdAsync(id);
            if (existing is null)
                return TypedResults.NotFound();

            return TypedResults.BadRequest("Cannot delete the last admin");
        }

        // Runs only after a successful delete, so rejected or failed requests publish nothing.
        await publisher.PublishAsync();

        return TypedResults.NoContent();
    }

    internal static async Task<Results<Ok, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult, NotFound>> ChangePassword(
        Guid id, [FromBody] ChangePasswordRequest request, AuthContext authContext, IUserManager userManager)
    {
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();

        // Admins can change any password; users can change their own
        if (!authContext.IsAdmin && authContext.UserId != id)
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var user = await userManager.GetByIdAsync(id);
        if (user is null)
            return TypedResults.NotFound();

        // Checked before ChangePasswordAsync, so the AI account's password is never sent to the
        // manager.
        if (user.IsAiAccount)
            return TypedResults.BadRequest("The AI account cannot have a password");

        var success = await userManager.ChangePasswordAsync(id, request.NewPassword);
        if (!success)
            return TypedResults.NotFound();

        return TypedResults.Ok();
    }

    internal static async Task<Results<Ok<RegenerateApiKeyResponse>, UnauthorizedHttpResult, StatusCodeHttpResult, NotFound>> RegenerateApiKey(
        Guid id, AuthContext authContext, IUserManager userManager, McpConnectionPublisher publisher)
    {
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();

        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // A null key from the manager means no such user and gives 404. The full new key is
        // returned once, unmasked.
        var apiKey = await userManager.RegenerateApiKeyAsync(id);
        if (apiKey is null)
            return TypedResults.NotFound();

        await publisher.PublishAsync();

        return TypedResults.Ok(new RegenerateApiKeyResponse { ApiKey = apiKey });
    }

    private static async Task<Results<Ok<RegenerateApiKeyResponse>, UnauthorizedHttpResult, StatusCodeHttpResult, NotFound>> GetApiKey(
        Guid id, AuthContext authContext, IUserManager userManager)
    {
        if (!authContext.IsAuthenticated && authContext.AuthEnabled)
            return TypedResults.Unauthorized();

        if (!authContext.IsAdmin)
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var user = await userManager.GetByIdAsync(id);
        // Returns 404 both when the user is missing and when the user exists but has no API key.
        if (user?.ApiKey is null)
            return TypedResults.NotFound();

        return TypedResults.Ok(new RegenerateApiKeyResponse { ApiKey = user.ApiKey });
    }

    /// <summary>
    /// ApiKey goes through MaskApiKey and Role is sent as its enum name, e.g. "Operator". A null
    /// key stays null.
    /// </summary>
    internal static UserResponse MapToResponse(User user) => new()
    {
        Id = user.Id,
        Username = user.Username,
        Role = user.Role.ToString(),
        ApiKey = user.ApiKey is not null ? MaskApiKey(user.ApiKey) : null,
        IsEnabled = user.IsEnabled,
        IsAiAccount = user.IsAiAccount,
        HiddenFeatures = user.HiddenFeatures,
        CreatedAt = user.CreatedAt
    };

    /// <summary>
    /// For a key longer than 13 characters, the result keeps the first 9 characters, then "...",
    /// then the last 4. A 20-character key becomes 16 characters. A key of 13 or fewer characters
    /// is returned unchanged, since keeping 9 and 4 would already cover all of it.
    /// </summary>
    private static string MaskApiKey(string apiKey)
    {
        // Show first 9 chars and last 4
        if (apiKey.Length <= 13)
            return apiKey;

        return string.Concat(apiKey.AsSpan(0, 9), "...", apiKey.AsSpan(apiKey.Length - 4));
    }
}
