namespace OBMENIA.AirPlay;

/// <summary>Track metadata as delivered by the sender (any part may be absent).</summary>
public sealed record AirPlayMetadata(string? Title, string? Artist, string? Album);
