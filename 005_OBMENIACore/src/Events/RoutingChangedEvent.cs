namespace OBMENIA.Core.Events;

/// <summary>
/// A player's zone routing changed (zones added, removed, or replaced).
/// </summary>
public sealed record RoutingChangedEvent : DomainEvent
{
    public override string EventType => nameof(RoutingChangedEvent);
    public Guid PlayerId { get; init; }
    /// <summary>
    /// ZoneIds holds the full resulting set of zones; an empty set is the default.
    /// </summary>
    public IReadOnlySet<Guid> ZoneIds { get; init; } = new HashSet<Guid>();
}
