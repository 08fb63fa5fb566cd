using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// A logged-in session; the role is copied from the user at login.
/// </summary>
public class AuthSession
{
    public string Token { get; init; } = string.Empty;
    public Guid UserId { get; init; }
    public string Username { get; init; } = string.Empty;
    public UserRole Role { get; init; }
    public DateTime CreatedAt { get; init; }
}
