namespace OBMENIA.Core.Events;

/// <summary>
/// Event published when the license status changes.
/// </summary>
public sealed record LicenseStatusChangedEvent : DomainEvent
{
    /// <inheritdoc/>
    public override string EventType => nameof(LicenseStatusChangedEvent);

    /// <summary>
    /// Gets the new license status.
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    /// Gets whether the license is operational.
    /// </summary>
    public required bool Operational { get; init; }
}
