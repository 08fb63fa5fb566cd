using System.Text;
using System.Text.Json;
using OBMENIA.Api.Contracts;

namespace OBMENIA.Api.Services.Discovery;

/// <summary>UDP discovery beacon settings: the port it binds and whether it runs at all.</summary>
public sealed record DiscoveryBeaconOptions(int Port, bool Enabled);

/// <summary>
/// The beacon's wire format. A probe is the ASCII text <c>OBMENIA_DISCOVER</c> (a trailing line break is
/// tolerated); the reply is the discovery document as UTF-8 JSON, the same document
/// <c>GET /api/discovery/info</c> returns.
/// </summary>
public static class DiscoveryBeaconProtocol
{
    public const string DiscoverRequest = "OBMENIA_DISCOVER";

    public static bool IsDiscoverRequest(byte[] datagram)
    {
        // Longer datagrams are rejected before decoding, so junk never costs more than this.
        if (datagram.Length < DiscoverRequest.Length || datagram.Length > DiscoverRequest.Length + 2)
            return false;
        return Encoding.ASCII.GetString(datagram).TrimEnd('\r', '\n') == DiscoverRequest;
    }

    public static byte[] BuildReply(DiscoveryInfoResponse info) =>
        JsonSerializer.SerializeToUtf8Bytes(info, JsonSerializerOptions.Web);
}
