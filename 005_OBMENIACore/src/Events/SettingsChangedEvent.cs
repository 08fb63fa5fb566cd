namespace OBMENIA.Core.Events;

/// <summary>
/// A user-visible application setting changed.
/// </summary>
public sealed record SettingsChangedEvent : DomainEvent
{
    public override string EventType => nameof(SettingsChangedEvent);
    /// <summary>
    /// Both settings are sent together, as the current values of each.
    /// </summary>
    public bool AuthEnabled { get; init; }
    public bool ExposeToLocalNetwork { get; init; }
}
