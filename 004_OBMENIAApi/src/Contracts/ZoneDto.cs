
/*
 * Snapshot of one zone: identity, device channel, volume, levels, effects and optional stream
 * details.
 */
namespace OBMENIA.Api.Contracts;

public sealed record ZoneDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public Guid DeviceId { get; init; }
    public int ChannelIndex { get; init; }
    public string DeviceKey { get; init; } = string.Empty;
    public bool IsStereo { get; init; }
    /// <summary>
    /// Defaults to true unless a caller sets it otherwise.
    /// </summary>
    public bool IsAssigned { get; init; } = true;
    /// <summary>
    /// Both volume forms are stored separately; nothing here keeps them consistent.
    /// </summary>
    public double Volume { get; init; }
    public double VolumeDb { get; init; }
    public bool IsMuted { get; init; }
    public float RmsLevel { get; init; }
    public float PeakLevel { get; init; }
    public EqualizerDto Equalizer { get; init; } = new();
    public CompressorDto Compressor { get; init; } = new();
    public bool IsFavorite { get; init; }
    /// <summary>
    /// Defaults to "device"; stream fields below stay null, zero or empty unless set.
    /// </summary>
    public string Kind { get; init; } = "device";
    public StreamZoneSettingsDto? StreamSettings { get; init; }
    public string? StreamState { get; init; }
    public int ListenerCount { get; init; }
    public string? StreamError { get; init; }
    public string[] ListenUrls { get; init; } = [];
}
