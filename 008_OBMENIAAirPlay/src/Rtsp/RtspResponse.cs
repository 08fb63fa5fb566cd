/*
 * Builds an RTSP reply as bytes. The factory methods set the status and With appends headers in
 * order. ToBytes writes the status line, the echoed CSeq, a Server line, the added headers and a
 * Content-Length when a body exists, then the blank line and the body.
 */
using System.Text;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>An RTSP reply; <see cref="With"/> adds a header to this instance and returns it.</summary>
internal sealed class RtspResponse
{
    private readonly List<KeyValuePair<string, string>> _headers = [];

    public int StatusCode { get; init; } = 200;

    public string Reason { get; init; } = "OK";

    public byte[] Body { get; init; } = [];

    public static RtspResponse Ok() => new();

    public static RtspResponse Status(int code, string reason) => new() { StatusCode = code, Reason = reason };

    public RtspResponse With(string name, string value)
    {
        _headers.Add(new(name, value));
        return this;
    }

    public byte[] ToBytes(string? cseq, string serverVersion)
    {
        var head = new StringBuilder($"RTSP/1.0 {StatusCode} {Reason}\r\n");
        if (cseq is not null)
            head.Append("CSeq: ").Append(cseq).Append("\r\n");
        head.Append("Server: AirTunes/").Append(serverVersion).Append("\r\n");
        foreach (var (name, value) in _headers)
            head.Append(name).Append(": ").Append(value).Append("\r\n");
        if (Body.Length > 0)
            head.Append("Content-Length: ").Append(Body.Length).Append("\r\n");
        head.Append("\r\n");
        // With an empty body no Content-Length is written and the output ends at the blank line.
        return [.. Encoding.UTF8.GetBytes(head.ToString()), .. Body];
    }
}
