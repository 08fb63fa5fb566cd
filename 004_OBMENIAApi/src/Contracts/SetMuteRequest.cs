/*
 * Carries a single mute flag, which is false when not set.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetMuteRequest
{
    public bool IsMuted { get; init; }
}
