using System.ComponentModel.DataAnnotations;

namespace OBMENIA.Api.Contracts;

/// <summary>Request for playing a jingle immediately.</summary>
public sealed record PlayJingleRequest
{
    /// <summary>
    /// Omitted fields fall back to "Players" and an empty id list, never null.
    /// </summary>
    public string TargetType { get; init; } = "Players";
    public Guid[] TargetIds { get; init; } = [];
}
