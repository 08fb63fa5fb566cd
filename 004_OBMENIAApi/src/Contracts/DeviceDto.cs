using System.Text.Json.Serialization;

namespace OBMENIA.Api.Contracts;

/// <summary>DTO for an audio output device.</summary>
public sealed record DeviceDto
{
    /// <summary>
    /// Left unset, this stays Guid.Empty.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to empty so a DTO built without a name still serializes a string rather than null.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Written and read as the DeviceType member name rather than its number, so renaming an enum
    /// member changes the JSON that clients receive and send back.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<OBMENIA.Core.Domain.Enums.DeviceType>))]
    public OBMENIA.Core.Domain.Enums.DeviceType DeviceType { get; init; }

    public int ChannelCount { get; init; }
    public int SampleRate { get; init; }
    public bool IsActive { get; init; }

    public int NativeId { get; init; }
    public int DeviceNumber { get; init; }
    public bool IsDefault { get; init; }
    public bool IsInitialized { get; init; }
    public bool IsEnabled { get; init; }
    public bool IsLoopback { get; init; }
    public int DefaultSampleRate { get; init; }
    public int MinBufferLength { get; init; }
    public int Latency { get; init; }
    public int DSVersion { get; init; }
    public bool EAXEnabled { get; init; }
    public bool IsCertified { get; init; }
    public bool SupportsDirectSound { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsStereoLayout { get; init; }
    public bool IsExcluded { get; init; }

    /// <summary>Current output mode (Shared, Exclusive, DoP, ASIO).</summary>
    public string OutputMode { get; init; } = "Shared";

    /// <summary>Originally configured output mode, before any fallback.</summary>
    public string? RequestedOutputMode { get; init; }

    /// <summary>True if exclusive mode fell back to shared mode.</summary>
    public bool ExclusiveFallback { get; init; }

    /// <summary>Status of the output (Active, Fallback, Unavailable).</summary>
    public string OutputStatus { get; init; } = "Active";
}
