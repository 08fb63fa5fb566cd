namespace OBMENIA.Api.Contracts;

/// <summary>
/// Request body for <c>POST /api/v1/zones/bulk-create</c>. Asks the host
/// to add one mono channel zone per output channel the device exposes,
/// or pairs adjacent channels into L/R stereo zones when
/// <see cref="IsStereo"/> is <c>true</c>. Channels already occupied by a
/// zone of either kind are skipped.
/// </summary>
public sealed record BulkCreateZonesRequest
{
    /// <summary>The output device whose channels should be bulk-assigned.</summary>
    public Guid DeviceId { get; init; }

    /// <summary>When <c>true</c> the host pairs channels as
    /// <c>2k</c> / <c>2k+1</c> into two-channel L/R zones. When
    /// <c>false</c> each output channel becomes its own mono zone.</summary>
    public bool IsStereo { get; init; }

    /// <summary>Optional prefix used to name the new zones (e.g.
    /// <c>"PA-"</c> produces "PA-1", "PA-2", …). When empty the host
    /// uses each channel's indexed name.</summary>
    public string NamePrefix { get; init; } = string.Empty;
}

/// <summary>
/// Response for the lifecycle endpoints that return one or more created
/// zones in addition to a skipped-channel accounting.
/// <see cref="Created"/> lists the zones that the host actually
/// persisted; <see cref="Skipped"/> counts the channels that were
/// already occupied and were left alone.
/// </summary>
public sealed record BulkCreateZonesResponse
{
    /// <summary>Zones the host actually created and persisted. The
    /// array is empty when every requested channel was already occupied
    /// or when the request was rejected.</summary>
    public ZoneDto[] Created { get; init; } = Array.Empty<ZoneDto>();

    /// <summary>Number of channels that already had a zone covering
    /// them.</summary>
    public int Skipped { get; init; }
}

/// <summary>
/// Request body for <c>PATCH /api/v1/zones/{id}</c>. Properties with a
/// nullable type treat <c>null</c> as "leave unchanged".
/// </summary>
public sealed record UpdateZoneRequest
{
    /// <summary>New human-readable zone name. <c>null</c> leaves the
    /// current name unchanged.</summary>
    public string? Name { get; init; }

    /// <summary>Target output device id. <c>null</c> leaves the current
    /// binding in place. Pass the matching <see cref="DeviceKey"/>
    /// alongside when re-pointing a zone.</summary>
    public Guid? DeviceId { get; init; }

    /// <summary>Companion to <see cref="DeviceId"/>: the canonical
    /// device-key string (see <c>OutputDeviceKey.ToKey</c>) that
    /// disambiguates device kinds whose ids share the same shape.</summary>
    public string? DeviceKey { get; init; }

    /// <summary>Index of the first channel for a mono zone (or the left
    /// channel of a stereo pair). <c>0</c> is the leftmost output
    /// channel of the device.</summary>
    public int ChannelIndex { get; init; }

    /// <summary>When <c>true</c> the zone occupies channels
    /// <c>(ChannelIndex, ChannelIndex + 1)</c> as a stereo pair. When
    /// <c>false</c>, a mono channel zone.</summary>
    public bool IsStereo { get; init; }
}
