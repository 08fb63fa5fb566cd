namespace OBMENIA.Core.Events;

/// <summary>
/// A player entered or left the active-backup failover state.
/// </summary>
public sealed record PlayerFailoverChangedEvent : DomainEvent
{
    public override string EventType => nameof(PlayerFailoverChangedEvent);
    public Guid PlayerId { get; init; }
    public bool IsOnBackup { get; init; }
    /// <summary>
    /// Reason defaults to an empty string, never null, when no reason is set.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}
