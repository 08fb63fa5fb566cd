namespace OBMENIA.Core.Events;

/// <summary>
/// Published when the internet connectivity status changes.
/// </summary>
public sealed record InternetStatusChangedEvent : DomainEvent
{
    /// <summary>
    /// EventType follows the record name through nameof; a rename changes the string subscribers
    /// filter by. IsOnline defaults to false when not set.
    /// </summary>
    public override string EventType => nameof(InternetStatusChangedEvent);

    /// <summary>
    /// Whether internet connectivity is available.
    /// </summary>
    public bool IsOnline { get; init; }
}
