namespace OBMENIA.Core.Events;

/// <summary>
/// Event published when a library scan completes.
/// </summary>
public sealed record LibraryScanCompletedEvent : DomainEvent
{
    /// <inheritdoc/>
    public override string EventType => nameof(LibraryScanCompletedEvent);

    /// <summary>
    /// Gets the scan job identifier.
    /// </summary>
    public required Guid ScanId { get; init; }

    /// <summary>
    /// Gets the folder identifier that was scanned.
    /// </summary>
    public Guid? FolderId { get; init; }

    /// <summary>
    /// Gets the folder path that was scanned.
    /// </summary>
    public required string FolderPath { get; init; }

    /// <summary>
    /// Gets the total number of files scanned.
    /// </summary>
    public required int ScannedFiles { get; init; }

    /// <summary>
    /// Gets the number of new files added.
    /// </summary>
    public required int NewFiles { get; init; }

    /// <summary>
    /// Gets the number of files updated.
    /// </summary>
    public required int UpdatedFiles { get; init; }

    /// <summary>
    /// Gets the number of files removed.
    /// </summary>
    public required int RemovedFiles { get; init; }

    /// <summary>
    /// Gets whether the scan was cancelled.
    /// </summary>
    public required bool Cancelled { get; init; }

    /// <summary>
    /// Gets whether the scan failed.
    /// </summary>
    public required bool Failed { get; init; }

    /// <summary>
    /// Gets any error message if the scan failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets the scan duration.
    /// </summary>
    public required TimeSpan Duration { get; init; }
}
