namespace OBMENIA.Core.Events;

/// <summary>
/// Base record for all domain events.
/// Events represent facts that have occurred in the system.
/// </summary>
public abstract record DomainEvent
{
    /// <summary>
    /// Unique identifier for this event instance.
    /// </summary>
    public Guid EventId { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Timestamp when the event occurred (UTC).
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Event type name for serialization and logging.
    /// </summary>
    public abstract string EventType { get; }
}
