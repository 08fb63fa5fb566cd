/*
 * Immutable request shape carrying one seek position as a double, zero when left unset.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SeekRequest
{
    public double Position { get; init; }
}
