/*
 * Immutable, init-only record that returns one media file's identity, path, tag metadata and audio
 * properties. Its string members default to empty rather than null, so clients always receive a
 * string even when a tag is absent.
 */
using System.ComponentModel.DataAnnotations;

namespace OBMENIA.Api.Contracts;

/// <summary>Media file response with metadata.</summary>
public sealed record MediaFileResponse
{
    public Guid Id { get; init; }
    public string Path { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string Genre { get; init; } = string.Empty;
    /// <summary>
    /// Year and track number are nullable because a file may lack these tags, unlike the
    /// non-nullable numeric audio properties.
    /// </summary>
    public int? Year { get; init; }
    public int? TrackNumber { get; init; }
    public double DurationSeconds { get; init; }
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public string Codec { get; init; } = string.Empty;
    /// <summary>
    /// Declared as long so sizes beyond the int range still fit.
    /// </summary>
    public long FileSize { get; init; }
}
