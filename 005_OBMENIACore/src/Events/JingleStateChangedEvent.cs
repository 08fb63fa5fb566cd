using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// Published when the jingle playback state changes.
/// </summary>
public sealed record JingleStateChangedEvent : DomainEvent
{
    /// <summary>
    /// EventType is derived with nameof, so renaming the record changes the published type name.
    /// TargetIds defaults to an empty set, never null, and is read together with TargetType.
    /// </summary>
    public override string EventType => nameof(JingleStateChangedEvent);

    /// <summary>
    /// The jingle's unique identifier.
    /// </summary>
    public Guid JingleId { get; init; }

    /// <summary>
    /// The jingle display name.
    /// </summary>
    public string JingleName { get; init; } = string.Empty;

    /// <summary>
    /// Whether the jingle is now playing.
    /// </summary>
    public bool IsPlaying { get; init; }

    /// <summary>
    /// The target type.
    /// </summary>
    public JingleTargetType TargetType { get; init; }

    /// <summary>
    /// Target IDs.
    /// </summary>
    public IReadOnlySet<Guid> TargetIds { get; init; } = new HashSet<Guid>();
}
