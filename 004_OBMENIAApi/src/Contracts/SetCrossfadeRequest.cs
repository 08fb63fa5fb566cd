/*
 * Immutable request shape carrying one crossfade duration as a float, zero when left unset.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetCrossfadeRequest
{
    public float CrossfadeDuration { get; init; }
}
