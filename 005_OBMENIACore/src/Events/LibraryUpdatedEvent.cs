namespace OBMENIA.Core.Events;

/// <summary>
/// Event published when the library has been updated (e.g., after scan, import, or edit).
/// </summary>
public sealed record LibraryUpdatedEvent : DomainEvent
{
    /// <inheritdoc/>
    public override string EventType => nameof(LibraryUpdatedEvent);

    /// <summary>
    /// Gets the number of files processed.
    /// </summary>
    public required int FilesProcessed { get; init; }
}
