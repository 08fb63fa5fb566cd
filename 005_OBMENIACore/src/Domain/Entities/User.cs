using System;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Domain entity representing an application user and their security role.
/// </summary>
public class User
{
    /// <summary>
    /// Gets the unique user identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets or sets the login username.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the salted, hashed password.
    /// Never stores clear-text passwords.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the user's administrative role.
    /// </summary>
    public UserRole Role { get; set; }

    /// <summary>
    /// Gets or sets whether the user account is enabled (active).
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the features hidden from this user.
    /// </summary>
    public System.Collections.Generic.List<string> HiddenFeatures { get; set; } = new();

    /// <summary>
    /// Gets or sets the secret key for programmatic REST API authentication (AI agents).
    /// Sent in the "X-API-Key" HTTP header.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Gets or sets whether this account belongs to an AI agent.
    /// Bypasses standard HTTP cookie sessions and expects the ApiKey in the X-API-Key header.
    /// </summary>
    public bool IsAiAccount { get; set; }

    /// <summary>
    /// Gets the account creation timestamp.
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Initializes a new instance of the <see cref="User"/> class.
    /// </summary>
    public User()
    {
        // The parameterless construction always assigns a fresh id and stamps the creation time in
        // UTC.
        Id = Guid.NewGuid();
        CreatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="User"/> class.
    /// </summary>
    public User(Guid id, string username, string passwordHash, UserRole role) : this()
    {
        // Chains to the parameterless constructor, so CreatedAt is still set to the current UTC
        // time.
        Id = id;
        Username = username;
        PasswordHash = passwordHash;
        Role = role;
    }
}
