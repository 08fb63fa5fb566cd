namespace OBMENIA.Core.Events;

/// <summary>
/// Event published periodically during library scanning with current progress.
/// </summary>
public sealed record LibraryScanProgressEvent : DomainEvent
{
    /// <inheritdoc/>
    public override string EventType => nameof(LibraryScanProgressEvent);

    /// <summary>
    /// Gets the scan job identifier.
    /// </summary>
    public required Guid ScanId { get; init; }

    /// <summary>
    /// Gets the folder identifier being scanned.
    /// </summary>
    public Guid? FolderId { get; init; }

    /// <summary>
    /// Gets the folder path being scanned.
    /// </summary>
    public required string FolderPath { get; init; }

    /// <summary>
    /// Gets the number of files scanned so far.
    /// </summary>
    public required int ScannedFiles { get; init; }

    /// <summary>
    /// Gets the estimated total number of files to scan.
    /// </summary>
    public required int TotalFiles { get; init; }

    /// <summary>
    /// Gets the number of new files added.
    /// </summary>
    public required int NewFiles { get; init; }

    /// <summary>
    /// Gets the number of files updated.
    /// </summary>
    public required int UpdatedFiles { get; init; }

    /// <summary>
    /// Gets the currently scanned file path.
    /// </summary>
    public string? CurrentFile { get; init; }
}
