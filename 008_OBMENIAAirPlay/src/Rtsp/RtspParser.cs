/*
 * Splits RTSP requests off a receive buffer. TryParse finds the blank line that ends the headers,
 * parses the request line and header lines, and reads Content-Length. It returns a request only
 * once the full body is present, and reports how many bytes it used so the caller can drop them
 * and parse again.
 */
using System.Globalization;
using System.Text;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>
/// Parses one request from the front of a buffer that may hold several pipelined requests or
/// only part of one.
/// </summary>
internal static class RtspParser
{
    private static ReadOnlySpan<byte> HeaderEnd => "\r\n\r\n"u8;

    /// <returns>false while the request is still incomplete; FormatException when it is malformed.</returns>
    public static bool TryParse(ReadOnlySpan<byte> data, out RtspRequest request, out int consumed)
    {
        request = null!;
        consumed = 0;

        var headerLength = data.IndexOf(HeaderEnd);
        if (headerLength < 0)
            return false;

        var lines = Encoding.UTF8.GetString(data[..headerLength]).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[2].StartsWith("RTSP/", StringComparison.Ordinal))
            throw new FormatException($"malformed RTSP request line '{lines[0]}'");

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A repeated header keeps its last value.
        foreach (var line in lines.AsSpan(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
                throw new FormatException($"malformed RTSP header '{line}'");
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        // NumberStyles.None rejects signs and spaces, so a bad length throws FormatException (or
        // OverflowException when too large) rather than giving a negative size.
        var bodyLength = headers.TryGetValue("Content-Length", out var lengthText)
            ? int.Parse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture)
            : 0;
        var bodyStart = headerLength + HeaderEnd.Length;
        if (data.Length - bodyStart < bodyLength)
            return false;

        request = new RtspRequest(requestLine[0], requestLine[1], headers, data.Slice(bodyStart, bodyLength).ToArray());
        // E.g. 40 header bytes, plus 4 for the blank line, plus Content-Length 10 gives consumed =
        // 54.
        consumed = bodyStart + bodyLength;
        return true;
    }
}
