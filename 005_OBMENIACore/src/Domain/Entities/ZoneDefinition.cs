/*
 * Persistent settings for one zone channel, keyed by device key; ToZone projects a definition onto
 * a Zone for a given device id.
 */
using System;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Workspace-level home of a zone. Holds all persistent per-channel
/// settings; <see cref="Zone"/> instances are projections of the active
/// layout and are rebuilt (or updated) from these definitions.
/// </summary>
public class ZoneDefinition
{
    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    public int ChannelIndex { get; set; }
    public bool IsStereo { get; set; }
    public Level Volume { get; set; } = Level.Unity;
    public bool IsMuted { get; set; }
    public EqualizerSettings Equalizer { get; set; } = EqualizerSettings.Flat;
    public CompressorSettings Compressor { get; set; } = CompressorSettings.Default;
    public bool IsFavorite { get; set; }
    public ZoneKind Kind { get; set; }
    public StreamZoneSettings? StreamSettings { get; set; }

    public ZoneDefinition()
    {
        Id = Guid.NewGuid();
    }

    /// <summary>
    /// This constructor does not chain to the parameterless one but sets Id itself; Volume,
    /// Equalizer and Compressor still take their initializer defaults.
    /// </summary>
    public ZoneDefinition(Guid id, string name, string deviceKey, int channelIndex, bool isStereo)
    {
        Id = id;
        Name = name;
        DeviceKey = deviceKey;
        ChannelIndex = channelIndex;
        IsStereo = isStereo;
    }

    /// <summary>
    /// The Zone's Id and DefinitionId both take this definition's Id, so a rebuild for any device
    /// keeps the same zone identity; runtime fields such as StreamState, ListenerCount and the
    /// meters start at their defaults.
    /// </summary>
    public Zone ToZone(Guid deviceId, bool isAssigned) =>
        new(Id, Name, deviceId, ChannelIndex)
        {
            IsStereo = IsStereo,
            DefinitionId = Id,
            DeviceKey = DeviceKey,
            IsAssigned = isAssigned,
            Volume = Volume,
            IsMuted = IsMuted,
            Equalizer = Equalizer,
            Compressor = Compressor,
            IsFavorite = IsFavorite,
            Kind = Kind,
            StreamSettings = StreamSettings,
        };
}
