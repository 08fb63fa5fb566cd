namespace OBMENIA.Core.Events;

/// <summary>
/// Event raised when a new zone is created.
/// </summary>
public sealed record ZoneCreatedEvent : DomainEvent
{
    /// <summary>
    /// EventType is taken from the record name; renaming the record changes the published
    /// identifier.
    /// </summary>
    public override string EventType => nameof(ZoneCreatedEvent);

    public Guid ZoneId { get; init; }
}
