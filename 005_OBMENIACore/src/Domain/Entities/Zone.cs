/*
 * Runtime zone bound to one device channel. Its identity and routing are fixed at creation, while
 * level, metering, stream and processing values change as it runs. ZoneDefinition.ToZone builds
 * these zones.
 */
using System;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Domain.Entities;

public class Zone
{
    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public Guid DefinitionId { get; init; }
    public string DeviceKey { get; init; } = string.Empty;
    public Guid DeviceId { get; init; }
    public int ChannelIndex { get; init; }
    public bool IsStereo { get; init; }
    /// <summary>
    /// Defaults to true, so a zone reads as unassigned only when an initializer sets this to false.
    /// </summary>
    public bool IsAssigned { get; init; } = true;
    public ZoneKind Kind { get; init; }
    public StreamZoneSettings? StreamSettings { get; init; }

    public StreamState StreamState { get; set; }

    public int ListenerCount { get; set; }

    public string? StreamError { get; set; }
    public Level Volume { get; set; }
    public bool IsMuted { get; set; }
    public float RmsLevel { get; set; }
    public float PeakLevel { get; set; }
    public EqualizerSettings Equalizer { get; set; } = EqualizerSettings.Flat;
    public CompressorSettings Compressor { get; set; } = CompressorSettings.Default;
    public bool IsFavorite { get; set; }

    public Zone()
    {
        Id = Guid.NewGuid();
        Volume = Level.Unity;
    }

    /// <summary>
    /// Runs the parameterless constructor first, so Volume starts at unity and the generated Id is
    /// then replaced by id.
    /// </summary>
    public Zone(Guid id, string name, Guid deviceId, int channelIndex) : this()
    {
        Id = id;
        Name = name;
        DeviceId = deviceId;
        ChannelIndex = channelIndex;
    }
}
