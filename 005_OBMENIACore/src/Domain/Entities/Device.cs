using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// An output device as the engine found it; identity and channel layout are init-only.
/// </summary>
public class Device
{
    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public int NativeId { get; init; }
    public int DeviceNumber { get; init; }
    public int ChannelCount { get; init; }
    public List<string> ChannelNames { get; init; } = new();
    public int SampleRate { get; init; }
    public bool IsDefault { get; set; }
    public bool IsInitialized { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsLoopback { get; set; }
    public int DefaultSampleRate { get; set; }
    public int MinBufferLength { get; set; }
    public int Latency { get; set; }
    public int DSVersion { get; set; }
    public bool EAXEnabled { get; set; }
    public bool IsCertified { get; set; }
    public bool SupportsDirectSound { get; set; }
    public DeviceType DeviceType { get; set; }
    public List<Zone> Zones { get; init; } = new();
    public bool IsFavorite { get; set; }

    /// <summary>
    /// True for a device that a workspace names but the engine did not find.
    /// </summary>
    public bool IsOffline { get; set; }

    public Device()
    {
        Id = Guid.NewGuid();
    }

    public Device(Guid id, string name, int nativeId, int speakers, int sampleRate)
    {
        Id = id;
        Name = name;
        NativeId = nativeId;
        ChannelCount = speakers;
        SampleRate = sampleRate;
    }
}
