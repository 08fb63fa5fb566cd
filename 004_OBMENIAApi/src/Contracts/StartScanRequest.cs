namespace OBMENIA.Api.Contracts;

/// <summary>
/// Leaving FolderId null requests a scan that is not limited to one folder.
/// </summary>
public sealed record StartScanRequest
{
    // Optional filter: only rescan this folder.
    public Guid? FolderId { get; init; }
}
