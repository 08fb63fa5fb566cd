namespace OBMENIA.Api.Contracts;

/// <summary>
/// Per-zone streaming configuration exposed over the API and inside the
/// workspace file. <see cref="CastPassword"/> is a writable secret; the
/// server never returns the plaintext password back over the wire
/// (a <c>********</c> sentinel is substituted instead, see
/// <c>PatchStreamZoneSettingsInput</c> for the matching input shape).
/// </summary>
public sealed record StreamZoneSettingsDto
{
    /// <summary>Codec name as recognised by <c>AudioCodecInfo.ParseKey</c>
    /// (e.g. <c>"mp3"</c>, <c>"wav"</c>, <c>"aac"</c>).</summary>
    public string Codec { get; init; } = "mp3";

    /// <summary>Encoder bitrate to request in kbit/s. Used by codecs that
    /// consume a bitrate hint (MP3 / AAC); raw PCM ignores it.</summary>
    public int BitrateKbps { get; init; } = 192;

    /// <summary>When <c>true</c> the zone exposes an HTTP stream
    /// listener on <see cref="ServerPort"/>.</summary>
    public bool ServerEnabled { get; init; } = true;

    /// <summary>TCP port the stream listener should advertise. <c>0</c>
    /// asks the host to choose a free port; the chosen value is exposed
    /// by <see cref="ZoneDto.StreamServerPort"/>.</summary>
    public int ServerPort { get; init; } = 8600;

    /// <summary>When <c>true</c> the zone mirrors its audio to a remote
    /// Icecast server using the connection details below.</summary>
    public bool CastEnabled { get; init; }

    /// <summary>Icecast hostname or IP. Required when
    /// <see cref="CastEnabled"/> is <c>true</c>.</summary>
    public string CastUrl { get; init; } = string.Empty;

    /// <summary>Icecast TCP port; the de-facto convention is 8000.</summary>
    public int CastPort { get; init; } = 8000;

    /// <summary>Icecast mount path (e.g. <c>"/mount"</c>).</summary>
    public string CastMount { get; init; } = string.Empty;

    /// <summary>Icecast <c>source</c> password. Writable secret — the server
    /// substitutes the <c>********</c> sentinel on read.</summary>
    public string CastPassword { get; init; } = string.Empty;

    /// <summary>Public station name advertised in the Icecast directory
    /// listing. When empty, <c>StreamingSettings.DefaultStationName</c>
    /// is used.</summary>
    public string StationName { get; init; } = string.Empty;

    /// <summary>When <c>true</c> (default) the zone forwards track title /
    /// artist updates upstream. Set to <c>false</c> to ignore every
    /// metadata signal and broadcast an empty song.</summary>
    public bool SendMetadata { get; init; } = true;
}

/// <summary>
/// Response envelope for the <c>GET /api/v1/stream/suggest-port</c>
/// endpoint. Returns a free TCP port the renderer can pre-fill into the
/// per-zone stream listener form.
/// </summary>
public sealed record SuggestStreamPortResponse
{
    /// <summary>Free TCP port suggested by the host. The value is not
    /// reserved on return.</summary>
    public int Port { get; init; }
}
