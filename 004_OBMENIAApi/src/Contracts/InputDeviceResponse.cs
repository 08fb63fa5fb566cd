namespace OBMENIA.Api.Contracts;

/// <summary>
///     Response model containing input device information for API clients.
/// </summary>
/// <remarks>
///     Represents a single input device including its ID, display name,
///     device type, channel count, sample rate, and active state.
/// </remarks>
public sealed record InputDeviceResponse
{
    /// <summary>
    ///     Gets or sets the unique identifier of the input device.
    /// </summary>
    /// <value>GUID that uniquely identifies this input device</value>
    public Guid Id { get; init; }

    /// <summary>
    ///     Gets or sets the display name of the input device.
    /// </summary>
    /// <value>Human-readable device name</value>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    ///     Gets or sets the device type.
    /// </summary>
    /// <value>String representing the device type</value>
    public string DeviceType { get; init; } = string.Empty;

    /// <summary>
    ///     Gets or sets the number of channels supported by the device.
    /// </summary>
    /// <value>Channel count (e.g., 2 for stereo, 8 for 7.1)</value>
    public int ChannelCount { get; init; }

    /// <summary>
    ///     Gets or sets the source channel index for mapping.
    /// </summary>
    /// <value>Zero-based source channel index</value>
    public int SourceChannelIndex { get; init; }

    /// <summary>
    ///     Gets or sets the audio sample rate of the device.
    /// </summary>
    /// <value>Sample rate in Hz (e.g., 48000, 44100)</value>
    public int SampleRate { get; init; }

    /// <summary>
    ///     Gets or sets a value indicating whether the device is currently enabled.
    /// </summary>
    /// <value>True if the device is enabled, false otherwise</value>
    public bool IsEnabled { get; init; }

    /// <summary>
    ///     Gets or sets a value indicating whether the device is a loopback device.
    /// </summary>
    public bool IsLoopback { get; init; }

    /// <summary>
    ///     Gets or sets the array of player IDs this device is routed to.
    /// </summary>
    /// <value>Array of player GUIDs</value>
    public Guid[] PlayerIds { get; init; } = [];

    /// <summary>
    ///     Gets or sets a value indicating whether the device is marked as a favorite.
    /// </summary>
    /// <value>True if the device is favorited, false otherwise</value>
    public bool IsFavorite { get; init; }

    /// <summary>
    ///     Gets or sets the array of custom names for each channel on this input device.
    /// </summary>
    /// <value>Array of channel name strings (may be empty)</value>
    public string[] ChannelNames { get; init; } = [];
}
