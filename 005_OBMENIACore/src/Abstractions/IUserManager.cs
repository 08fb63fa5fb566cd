using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// User management service for authentication and authorization.
/// Handles CRUD operations for users and session management for web authentication.
/// </summary>
public interface IUserManager
{
    /// <summary>
    /// Get all users.
    /// </summary>
    Task<IReadOnlyList<User>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a user by ID.
    /// </summary>
    Task<User?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a user by username.
    /// </summary>
    Task<User?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a user by API key.
    /// </summary>
    Task<User?> GetByApiKeyAsync(string apiKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new user.
    /// </summary>
    Task<User> CreateAsync(
        string username,
        string password,
        UserRole role,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update a user's details.
    /// </summary>
    Task<bool> UpdateAsync(
        Guid id,
        UserRole? role,
        bool? isEnabled,
        List<string>? hiddenFeatures,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a user.
    /// </summary>
    Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Change a user's password.
    /// </summary>
    Task<bool> ChangePasswordAsync(
        Guid id,
        string newPassword,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Regenerate a user's API key.
    /// </summary>
    Task<string> RegenerateApiKeyAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate user credentials and return user if valid.
    /// </summary>
    Task<User?> ValidateCredentialsAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the reserved AI automation account, if it exists.
    /// </summary>
    Task<User?> GetAiAccountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the reserved AI automation account, creating it (operator rights, the
    /// App Password minted) on first use. Callers that serve AI exist behind the
    /// app password — the main process's web middleware and the CLI host's TCP
    /// server — and provision this before building the principal's claims: Manage
    /// Application and the hidden-feature denial both only take effect once the
    /// account does.
    /// </summary>
    Task<User> GetOrCreateAiAccountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Create an authentication session for a user.
    /// </summary>
    AuthSession CreateSession(User user);

    /// <summary>
    /// Get a session by token.
    /// </summary>
    AuthSession? GetSession(string token);

    /// <summary>
    /// Invalidate a session.
    /// </summary>
    void InvalidateSession(string token);

    /// <summary>
    /// Invalidate all sessions.
    /// </summary>
    void InvalidateAllSessions();

    /// <summary>
    /// Returns the number of users whose Role denotes Administrator — the lockout
    /// check across both administrator tiers. The App Password is an independent
    /// local credential and deliberately does NOT count here: "last administrator"
    /// means a web account somebody else can actually use.
    /// </summary>
    Task<int> GetAdminCountAsync(CancellationToken cancellationToken = default);
}
