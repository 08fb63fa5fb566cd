/*
 * Domain event reporting a player's move from one playback state to another.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// A player transitioned between playback states.
/// </summary>
public sealed record PlayerStateChangedEvent : DomainEvent
{
    public override string EventType => nameof(PlayerStateChangedEvent);
    public Guid PlayerId { get; init; }
    public PlaybackState OldState { get; init; }
    public PlaybackState NewState { get; init; }
    /// <summary>
    /// Nullable, so it stays null when no stop reason is supplied.
    /// </summary>
    public StopReason? StopReason { get; init; }
}
