/*
 * Domain event reporting a player's process attachment moving between two states, with optional
 * process details.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// A player's process attachment status changed.
/// </summary>
public sealed record ProcessAttachmentChangedEvent : DomainEvent
{
    public override string EventType => nameof(ProcessAttachmentChangedEvent);
    public Guid PlayerId { get; init; }
    public ProcessAttachmentState OldState { get; init; }
    public ProcessAttachmentState NewState { get; init; }
    /// <summary>
    /// ProcessName, ProcessId and ErrorMessage are nullable, and any left unset stays null.
    /// </summary>
    public string? ProcessName { get; init; }
    public int? ProcessId { get; init; }
    public string? ErrorMessage { get; init; }
}
