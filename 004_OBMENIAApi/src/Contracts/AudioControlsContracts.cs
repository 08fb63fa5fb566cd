namespace OBMENIA.Api.Contracts;

public sealed record EqPresetResponse
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Band gains in dB, as in the update request's Bands.
    /// </summary>
    public required float[] Bands { get; init; }
}

public sealed record CreateEqPresetRequest
{
    public required string Name { get; init; }
    public required float[] Bands { get; init; }
}

/// <summary>
/// Nothing here is required, unlike the create request, so a body with no fields binds with every
/// property null.
/// </summary>
public sealed record UpdateEqPresetRequest
{
    /// <summary>
    /// New name. Omit to leave unchanged.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// New band gains in dB. Omit to leave unchanged.
    /// </summary>
    public float[]? Bands { get; init; }
}

public sealed record CompressorPresetResponse
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required float Threshold { get; init; }
    public required float Ratio { get; init; }
    public required float AttackMs { get; init; }
    public required float ReleaseMs { get; init; }
    public required float MakeupGain { get; init; }
}

public sealed record CreateCompressorPresetRequest
{
    public required string Name { get; init; }
    public required float Threshold { get; init; }
    public required float Ratio { get; init; }
    public required float AttackMs { get; init; }
    public required float ReleaseMs { get; init; }
    public required float MakeupGain { get; init; }
}

public sealed record UpdateCompressorPresetRequest
{
    /// <summary>
    /// New name. Omit to leave unchanged.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// New threshold in dB. Omit to leave unchanged.
    /// </summary>
    public float? Threshold { get; init; }

    /// <summary>
    /// Each remaining setting is likewise left unchanged when omitted; because null, not zero,
    /// marks omission, an explicit 0 is a value to apply.
    /// </summary>
    public float? Ratio { get; init; }
    public float? AttackMs { get; init; }
    public float? ReleaseMs { get; init; }
    public float? MakeupGain { get; init; }
}
