namespace OBMENIA.Api.Contracts;

public sealed record SoundMachineAccountResponse
{
    public Guid Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int MaxPlayers { get; init; }
    public int PlayerCount { get; init; }
    public Guid[] PlayerIds { get; init; } = [];
    public string[] PlayerNames { get; init; } = [];
}

public sealed record CreateSoundMachineAccountRequest
{
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? DisplayName { get; init; }
}

/// <summary>Blank members keep the stored values.</summary>
public sealed record UpdateSoundMachineAccountRequest
{
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? DisplayName { get; init; }
}

public sealed record SoundMachineGenreResponse
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

public sealed record SoundMachineSourceResponse
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

public sealed record SoundMachineStationResponse
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? ArtworkUrl { get; init; }
}

public sealed record SoundMachineSearchRequest
{
    public string? Query { get; init; }
}

public sealed record SetSoundMachineSourceRequest
{
    public string Kind { get; init; } = string.Empty;
    public string Id { get; init; } = string.Empty;
    public string? Name { get; init; }
}

public sealed record SetSoundMachineAccountRequest
{
    public Guid? AccountId { get; init; }
}

public sealed record SoundMachineLikeResponse
{
    public bool Liked { get; init; }
}

public sealed record SoundMachineDislikeResponse
{
    public bool Blocked { get; init; }
    public bool Skipped { get; init; }
}
