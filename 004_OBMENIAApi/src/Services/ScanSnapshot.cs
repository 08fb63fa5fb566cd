namespace OBMENIA.Api.Services;

/// <summary>
/// Immutable snapshot of a running library scan.
/// </summary>
public readonly record struct ScanSnapshot(
    Guid ScanId,
    Guid? FolderId,
    string? FolderPath,
    int ScannedFiles,
    int TotalFiles,
    DateTime StartedUtc);
