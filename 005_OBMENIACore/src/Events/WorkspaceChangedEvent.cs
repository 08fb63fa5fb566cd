namespace OBMENIA.Core.Events;

/// <summary>
/// Event raised when workspace configuration changes.
/// </summary>
public sealed record WorkspaceChangedEvent : DomainEvent
{
    public override string EventType => nameof(WorkspaceChangedEvent);

    public string Name { get; init; } = string.Empty;

    public string? FilePath { get; init; }

    public bool IsDirty { get; init; }

    /// <summary>
    /// LastSaved is a DateTime, not a DateTimeOffset like the other events, so its time zone is not
    /// recorded.
    /// </summary>
    public DateTime LastSaved { get; init; }
}
