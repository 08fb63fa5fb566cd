/*
 * Immutable request shape carrying one IsPflEnabled flag, which reads as false when left unset.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetPflRequest
{
    public bool IsPflEnabled { get; init; }
}
