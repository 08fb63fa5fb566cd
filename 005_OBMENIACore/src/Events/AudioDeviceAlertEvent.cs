using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// Published when an audio device is connected or disconnected.
/// </summary>
public sealed record AudioDeviceAlertEvent : DomainEvent
{
    /// <summary>
    /// EventType comes from nameof, so renaming this record changes the serialized and logged type
    /// name; any consumer matching on the old string stops recognizing the event.
    /// </summary>
    public override string EventType => nameof(AudioDeviceAlertEvent);

    /// <summary>
    /// Friendly name of the device.
    /// </summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>
    /// Type of device.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<DeviceType>))]
    public DeviceType DeviceType { get; init; }

    /// <summary>
    /// Whether the device was connected or removed.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<AudioDeviceAlertKind>))]
    public AudioDeviceAlertKind Kind { get; init; }
}
