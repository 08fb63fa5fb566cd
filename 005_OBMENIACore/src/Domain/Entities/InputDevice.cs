using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// A capture source: a WASAPI/ASIO input or a loopback of an output device.
/// </summary>
public class InputDevice
{
    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public int NativeId { get; init; }
    public int DeviceNumber { get; init; }
    public int ChannelCount { get; init; }
    public List<string> ChannelNames { get; init; } = new();
    public int SampleRate { get; init; }
    public DeviceType DeviceType { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsInitialized { get; set; }
    public bool IsLoopback { get; set; }
    public bool IsFavorite { get; set; }

    /// <summary>
    /// The single channel this input captures, or -1 for all channels.
    /// </summary>
    public int SourceChannelIndex { get; set; } = -1;

    /// <summary>
    /// Players that take their audio from this input.
    /// </summary>
    public HashSet<Guid> PlayerIds { get; init; } = new();

    public InputDevice()
    {
        Id = Guid.NewGuid();
    }

    public InputDevice(Guid id, string name, int nativeId, int channelCount, int sampleRate)
    {
        Id = id;
        Name = name;
        NativeId = nativeId;
        ChannelCount = channelCount;
        SampleRate = sampleRate;
    }
}
