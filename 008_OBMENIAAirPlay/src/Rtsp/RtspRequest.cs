namespace OBMENIA.AirPlay.Rtsp;

/// <summary>One parsed RTSP request; header names are matched case-insensitively.</summary>
internal sealed class RtspRequest(string method, string uri, Dictionary<string, string> headers, byte[] body)
{
    public string Method { get; } = method;

    public string Uri { get; } = uri;

    public byte[] Body { get; } = body;

    public string? CSeq => Header("CSeq");

    /// <summary>Empty when the request has no Content-Type header.</summary>
    public string ContentType => Header("Content-Type") ?? "";

    public string? Header(string name) => headers.TryGetValue(name, out var value) ? value : null;
}
