namespace OBMENIA.Api.Contracts;

public sealed record AuthStatusResponse
{
    public bool AuthEnabled { get; init; }
    public bool LoggedIn { get; init; }
    /// <summary>Null unless auth is on and the caller is signed in.</summary>
    public AuthUserInfo? User { get; init; }
}

public sealed record AuthUserInfo
{
    public Guid Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public List<Guid> AssignedPlayerIds { get; init; } = [];
    public List<Guid> AssignedZoneIds { get; init; } = [];
    public List<string> HiddenFeatures { get; init; } = [];
}

public sealed record LoginRequest
{
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
}

public sealed record LoginResponse
{
    /// <summary>Session token; sent back as "Authorization: Bearer &lt;token&gt;".</summary>
    public string Token { get; init; } = string.Empty;
    public AuthUserInfo User { get; init; } = null!;
}

public sealed record UserResponse
{
    public Guid Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
    public List<string> HiddenFeatures { get; init; } = [];
    /// <summary>Masked key, or null when the user has none.</summary>
    public string? ApiKey { get; init; }
    public bool IsAiAccount { get; init; }
    public DateTime CreatedAt { get; init; }
}

public sealed record CreateUserRequest
{
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
}

/// <summary>Null members leave the stored value unchanged.</summary>
public sealed record UpdateUserRequest
{
    public string? Role { get; init; }
    public bool? IsEnabled { get; init; }
    public List<string>? HiddenFeatures { get; init; }
}

public sealed record ChangePasswordRequest
{
    public string NewPassword { get; init; } = string.Empty;
}

public sealed record RegenerateApiKeyResponse
{
    public string ApiKey { get; init; } = string.Empty;
}
