namespace OBMENIA.Core.Events;

/// <summary>
/// The playlist was modified (enqueue, remove, move, clear).
/// Consumers re-read GetCurrentPlaylist() for fresh state.
/// </summary>
public sealed record PlaylistChangedEvent : DomainEvent
{
    public override string EventType => nameof(PlaylistChangedEvent);
    /// <summary>
    /// Only the id is carried; consumers fetch the current playlist themselves.
    /// </summary>
    public Guid PlaylistId { get; init; }
}
