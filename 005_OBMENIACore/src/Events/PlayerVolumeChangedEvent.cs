using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Events;

/// <summary>
/// A player's volume or mute state changed.
/// </summary>
public sealed record PlayerVolumeChangedEvent : DomainEvent
{
    /// <summary>
    /// EventType comes from the type name, so a rename changes the emitted identifier.
    /// </summary>
    public override string EventType => nameof(PlayerVolumeChangedEvent);
    public Guid PlayerId { get; init; }
    public Level Volume { get; init; }
    public bool IsMuted { get; init; }
}
