using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// Raised when an AirPlay receiver's session state changes. Subscribers react to the
/// <see cref="NewState"/> field rather than polling.
/// </summary>
public sealed record AirPlaySessionChangedEvent : DomainEvent
{
    /// <summary>
    /// Fixed string naming this event type; keep it unchanged, since anything matching events by
    /// this name stops recognizing them if it changes.
    /// </summary>
    public override string EventType => "AirPlaySessionChangedEvent";

    public Guid PlayerId { get; init; }

    /// <summary>
    /// The state before the transition, so subscribers can tell which change occurred.
    /// </summary>
    public AirPlaySessionState OldState { get; init; }

    public AirPlaySessionState NewState { get; init; }

    /// <summary>The device label the sender reports. Null when the host couldn't surface one.</summary>
    public string? SenderName { get; init; }

    /// <summary>Present only on a transition into <see cref="AirPlaySessionState.Failed"/>.</summary>
    public string? ErrorMessage { get; init; }
}
