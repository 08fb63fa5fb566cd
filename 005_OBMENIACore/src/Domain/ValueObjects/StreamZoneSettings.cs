/*
 * Mutable per-zone stream settings: by default 128 kbps, the built-in server on and casting off.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// Encoder, built-in HTTP server and Icecast settings of a streaming zone.
/// </summary>
public class StreamZoneSettings
{
    public StreamCodec Codec { get; set; }
    public int BitrateKbps { get; set; } = 128;
    public bool ServerEnabled { get; set; } = true;
    /// <summary>
    /// ServerPort and CastPort both default to 8000, and nothing here keeps them apart.
    /// </summary>
    public int ServerPort { get; set; } = 8000;
    public bool CastEnabled { get; set; }
    public string? CastUrl { get; set; }
    public int CastPort { get; set; } = 8000;
    public string? CastMount { get; set; }
    public string? CastPassword { get; set; }
    public string? StationName { get; set; }
    public bool SendMetadata { get; set; } = true;

    /// <summary>
    /// MemberwiseClone gives a fully independent copy because every field is a value type or an
    /// immutable string.
    /// </summary>
    public StreamZoneSettings Clone() => (StreamZoneSettings)MemberwiseClone();
}
