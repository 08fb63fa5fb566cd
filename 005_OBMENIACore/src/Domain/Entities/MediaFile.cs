/*
 * Holds one media library file's path, tag text and audio format as plain values with no logic.
 * Tag strings default to empty rather than null, while Year and TrackNumber are nullable, so an
 * unset tag is empty text or null.
 */
namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// A file in the media library with the tags and format read at scan time.
/// </summary>
public class MediaFile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Path { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public int? Year { get; set; }
    public int? TrackNumber { get; set; }
    public double DurationSeconds { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public int BitsPerSample { get; set; }
    public string Codec { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime LastScanned { get; set; }
    /// <summary>
    /// A new instance counts as valid until something clears this flag.
    /// </summary>
    public bool IsValid { get; set; } = true;
}
