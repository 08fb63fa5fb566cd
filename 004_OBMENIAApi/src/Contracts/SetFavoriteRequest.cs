/*
 * Immutable request shape carrying one favorite flag, which reads as false when left unset.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetFavoriteRequest
{
    public bool IsFavorite { get; init; }
}
