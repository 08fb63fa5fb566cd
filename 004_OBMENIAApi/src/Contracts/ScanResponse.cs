/*
 * Describes a scan run: its id, optional folder id, folder path, file counts and start time.
 */
namespace OBMENIA.Api.Contracts;

public sealed record ScanResponse
{
    public Guid ScanId { get; init; }

    public Guid? FolderId { get; init; }
    public string FolderPath { get; init; } = string.Empty;

    public int ScannedFiles { get; init; }
    public int TotalFiles { get; init; }
    public DateTime StartedUtc { get; init; }
}
