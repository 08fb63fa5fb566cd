namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// A folder registered with the media library.
/// </summary>
public class LibraryFolder
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Path { get; set; } = string.Empty;
    public bool Recursive { get; set; } = true;
    public bool WatchEnabled { get; set; } = true;
    public DateTime? LastScanned { get; set; }
}
