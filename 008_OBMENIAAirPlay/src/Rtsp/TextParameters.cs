/*
 * Turns a text/parameters body into a case-insensitive map split at each line's first colon,
 * trimmed; lines without a name before a colon are skipped, and repeated names keep the last
 * value.
 */
using System.Text;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>A <c>text/parameters</c> body: one <c>name: value</c> pair per line.</summary>
internal static class TextParameters
{
    public static IReadOnlyDictionary<string, string> Parse(byte[] body)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in Encoding.UTF8.GetString(body).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
                result[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return result;
    }
}
