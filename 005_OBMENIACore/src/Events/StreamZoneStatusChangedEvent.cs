using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// Event raised when a stream zone's status changes.
/// </summary>
public sealed record StreamZoneStatusChangedEvent : DomainEvent
{
    /// <summary>
    /// EventType follows the class name, so a rename changes the emitted event type string.
    /// </summary>
    public override string EventType => nameof(StreamZoneStatusChangedEvent);

    public Guid ZoneId { get; init; }

    public StreamState State { get; init; }

    public int ListenerCount { get; init; }

    public string? Error { get; init; }
}
