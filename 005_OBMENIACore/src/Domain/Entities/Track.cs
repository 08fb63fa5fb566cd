/*
 * Describes one playable item by its path and metadata; the three-argument constructor also
 * decides whether that path is a stream or a file.
 */
using System;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Domain.Entities;

public class Track
{
    public Guid Id { get; init; }
    public string Path { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public Duration Duration { get; set; }
    public AudioFormat? Format { get; set; }
    public string? ArtworkPath { get; set; }
    public bool IsStream { get; set; }

    public Track()
    {
        Id = Guid.NewGuid();
    }

    public Track(Guid id, string path, string title) : this()
    {
        Id = id;
        Path = path;
        Title = title;
        IsStream = path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
                   path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }
}
