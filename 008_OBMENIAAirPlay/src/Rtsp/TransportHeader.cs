/*
 * Reads the sender's SETUP Transport header into whether it asks for UDP and its control and
 * timing ports, and formats the reply header carrying the receiver's three ports.
 */
using System.Globalization;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>
/// The SETUP Transport header, e.g.
/// <c>RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port=6001;timing_port=6002</c>.
/// </summary>
internal readonly record struct TransportHeader(bool IsUdp, int ControlPort, int TimingPort)
{
    public static TransportHeader Parse(string value)
    {
        var parts = value.Split(';', StringSplitOptions.TrimEntries);
        // Plain RTP/AVP means UDP; RTP/AVP/TCP (or anything else) is not supported.
        var isUdp = parts[0] is "RTP/AVP" or "RTP/AVP/UDP";
        return new TransportHeader(isUdp, Port(parts, "control_port"), Port(parts, "timing_port"));
    }

    /// <summary>
    /// Returns the first name=value entry whose value is plain digits; a missing or unparsable port
    /// gives 0, e.g. timing_port=abc yields 0.
    /// </summary>
    private static int Port(string[] parts, string name)
    {
        foreach (var part in parts)
            if (part.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(part.AsSpan(name.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
                return port;
        return 0;
    }

    public static string BuildReply(int audioPort, int controlPort, int timingPort) =>
        $"RTP/AVP/UDP;unicast;mode=record;server_port={audioPort};control_port={controlPort};timing_port={timingPort}";
}
