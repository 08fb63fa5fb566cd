namespace OBMENIA.Api.Contracts;

public sealed record SetupStatusResponse
{
    public bool FirstRunCompleted { get; init; }
    /// <summary>Null until the user has answered.</summary>
    public bool? UsageDataConsent { get; init; }
}

public sealed record FirstRunRequest
{
    /// <summary>"demo" or "empty".</summary>
    public string? Mode { get; init; }
}

public sealed record UsageConsentRequest
{
    public bool Consent { get; init; }
}

/// <summary>What the first-run demo set up; all zero/empty for an empty workspace.</summary>
public sealed record DemoWorkspaceResult
{
    public int ZonesCreated { get; init; }
    public int ZonesSkippedByLimit { get; init; }
    public List<string> PlayersCreated { get; init; } = [];
    public int PlayersStarted { get; init; }
    public bool PlayersMuted { get; init; }
    public List<string> Warnings { get; init; } = [];
}
