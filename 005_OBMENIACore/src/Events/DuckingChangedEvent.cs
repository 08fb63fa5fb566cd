namespace OBMENIA.Core.Events;

/// <summary>
/// Published when ducking state changes.
/// </summary>
public sealed record DuckingChangedEvent : DomainEvent
{
    /// <summary>
    /// EventType is tied to the record name via nameof, so renaming the record silently changes the
    /// type string consumers match on. SourcePlayerId, DuckedPlayerIds and ZoneIds are separate
    /// sets; an event with no ids set carries empty sets, not null.
    /// </summary>
    public override string EventType => nameof(DuckingChangedEvent);

    /// <summary>
    /// The zone/input that caused the ducking change.
    /// </summary>
    public Guid SourcePlayerId { get; init; }

    /// <summary>
    /// The cause of the ducking change.
    /// </summary>
    public string Cause { get; init; } = "Microphone";

    /// <summary>
    /// The source name (mic name or player name).
    /// </summary>
    public string SourceName { get; init; } = string.Empty;

    /// <summary>
    /// Whether ducking is activating (true) or deactivating (false).
    /// </summary>
    public bool IsDucking { get; init; }

    /// <summary>
    /// The ducking level to apply.
    /// </summary>
    public float DuckLevel { get; init; }

    /// <summary>
    /// All zone IDs affected by this ducking event.
    /// </summary>
    public IReadOnlySet<Guid> DuckedPlayerIds { get; init; } = new HashSet<Guid>();

    /// <summary>
    /// Zone IDs associated with this ducking event.
    /// </summary>
    public IReadOnlySet<Guid> ZoneIds { get; init; } = new HashSet<Guid>();
}
