/*
 * Immutable request shape carrying one track index, which is zero when left unset.
 */
namespace OBMENIA.Api.Contracts;

public sealed record GotoTrackRequest
{
    public int TrackIndex { get; init; }
}
