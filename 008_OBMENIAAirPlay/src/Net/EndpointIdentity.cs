using System.Security.Cryptography;

namespace OBMENIA.AirPlay.Net;

/// <summary>
/// Deterministic RAOP identity for an endpoint. The pseudo-MAC is the first six bytes of the
/// SHA-256 of the endpoint's id, with the locally-administered bit set and the multicast bit
/// cleared; the instance name follows the MAC@Name pattern.
/// </summary>
static class EndpointIdentity
{
    public static byte[] PseudoMac(Guid endpointId)
    {
        var mac = SHA256.HashData(endpointId.ToByteArray())[..6];

        // Setting bit 1 marks the address as locally administered; clearing bit 0 keeps it
        // unicast.
        mac[0] = (byte)((mac[0] | 0x02) & ~0x01);

        return mac;
    }

    public static string MacHex(ReadOnlySpan<byte> mac) => Convert.ToHexString(mac);

    /// <summary>
    /// Dots in the name are replaced with dashes so the instance label adds no dots to the service
    /// name.
    /// </summary>
    public static string InstanceName(Guid endpointId, string name) =>
        MacHex(PseudoMac(endpointId)) + "@" + name.Replace('.', '-');
}
