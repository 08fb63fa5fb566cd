/*
 * Records one Sound Machine session state transition for a player as an immutable domain event.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// Raised when a person-scoped Sound Machine session changes.
/// </summary>
public sealed record SoundMachineSessionChangedEvent : DomainEvent
{
    /// <summary>
    /// Renaming the record changes this string, since nameof takes the type name.
    /// </summary>
    public override string EventType => nameof(SoundMachineSessionChangedEvent);

    public Guid PlayerId { get; init; }

    public Guid? AccountId { get; init; }

    public SoundMachineSessionState OldState { get; init; }

    public SoundMachineSessionState NewState { get; init; }

    public string? ErrorMessage { get; init; }
}
