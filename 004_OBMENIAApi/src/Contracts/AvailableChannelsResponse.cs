namespace OBMENIA.Api.Contracts;

/// <summary>
/// Response shape for <c>GET /api/v1/zones/available-channels?deviceId=…</c>.
/// All channel indexes are zero-based and refer to the device's logical
/// output channel numbering.
/// </summary>
public sealed record AvailableChannelsResponse
{
    /// <summary>The output device the report was computed for.</summary>
    public Guid DeviceId { get; init; }

    /// <summary>Canonical device-key string from
    /// <c>OutputDeviceKey.ToKey</c>; the renderer can forward this back
    /// to subsequent zone calls without re-deriving the kind + id pair.</summary>
    public string DeviceKey { get; init; } = string.Empty;

    /// <summary>Total addressable channel count on the device. <c>0</c>
    /// for device kinds that do not enforce a channel-count budget.</summary>
    public int ChannelCount { get; init; }

    /// <summary>When <c>true</c> the host rejects new zones whose channel
    /// range clashes with an existing one; <c>false</c> means overlap is
    /// permitted.</summary>
    public bool StrictZoneChannels { get; init; }

    /// <summary>Channel indexes currently claimed by at least one zone.</summary>
    public int[] UsedChannels { get; init; } = Array.Empty<int>();

    /// <summary>Indexes that are available as the start of a new mono
    /// zone — i.e. every channel that is not yet inside any zone.</summary>
    public int[] FreeMonoChannels { get; init; } = Array.Empty<int>();

    /// <summary>Indexes that are available as the start of a new stereo
    /// pair — i.e. both <c>i</c> and <c>i+1</c> are unoccupied and
    /// <c>i+1 &lt; ChannelCount</c>.</summary>
    public int[] FreeStereoChannels { get; init; } = Array.Empty<int>();

    /// <summary>Per-channel occupancy detail, sparse-packed (only
    /// occupied channels appear).</summary>
    public ChannelOccupant[] Occupants { get; init; } = Array.Empty<ChannelOccupant>();

    /// <summary>Per-channel names stored on the device. Empty entries
    /// mean "no custom name on this output". The array length may differ
    /// from <see cref="ChannelCount"/>.</summary>
    public string[] ChannelNames { get; init; } = Array.Empty<string>();
}
