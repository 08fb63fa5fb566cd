using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Response DTO for renewal link endpoint.
/// </summary>
public class RenewalLinkResponse
{
    /// <summary>Gets or sets whether the request was successful.</summary>
    public bool Success { get; set; }

    /// <summary>Checkout URL (only on success).</summary>
    public string? CheckoutUrl { get; set; }

    /// <summary>License type friendly name.</summary>
    public string? LicenseTypeName { get; set; }

    /// <summary>Support expiration.</summary>
    public string? SupportExpiresAt { get; set; }

    /// <summary>Number of days for renewal.</summary>
    public int? RenewalDays { get; set; }

    /// <summary>Error code (failure only).</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Human-readable message (failure only).</summary>
    public string? Message { get; set; }

    /// <summary>Whether the renewal service was unreachable.</summary>
    public bool Unavailable { get; set; }
}

/// <summary>
/// Request body for offline activation request endpoint.
/// </summary>
public class OfflineRequestBody
{
    /// <summary>Gets or sets the license key to generate request for.</summary>
    public string LicenseKey { get; set; } = "";
}

/// <summary>
/// Response for offline request generation endpoint.
/// </summary>
public class OfflineRequestResponse
{
    /// <summary>Gets or sets the generated .licreq file content.</summary>
    public string Content { get; set; } = "";
}

/// <summary>
/// Request body for offline license loading endpoint.
/// </summary>
public class OfflineLoadBody
{
    /// <summary>Gets or sets the .lic file content.</summary>
    public string LicFileContent { get; set; } = "";
}

/// <summary>
/// Helpers for enumerating the host's LAN IPv4 addresses.
/// </summary>
internal static class LocalNetworkAddresses
{
    /// <summary>
    /// Gets the host's LAN IPv4 addresses, prioritizing physical Wi-Fi/Ethernet with a default gateway
    /// over virtual adapters (Hyper-V/WSL/Docker/VPN).
    /// </summary>
    /// <returns>An array of LAN IPv4 addresses, ordered best-first.</returns>
    public static string[] GetLanIpv4Addresses()
    {
        // Stays empty, and an empty array is returned, when no interface is up or enumeration
        // throws.
        List<(int Score, string Ip)> candidates = [];
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                IPInterfaceProperties ipProps = nic.GetIPProperties();
                bool hasGateway = ipProps.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                string nicName = (nic.Description + " " + nic.Name).ToLowerInvariant();
                // Plain substring checks on description and name; "tun" also matches any name that
                // merely contains those letters, and a match only lowers the score rather than
                // dropping the address.
                bool looksVirtual = nicName.Contains("virtual") || nicName.Contains("vethernet") || nicName.Contains("hyper-v") || nicName.Contains("wsl")
                              || nicName.Contains("docker") || nicName.Contains("vmware") || nicName.Contains("virtualbox") || nicName.Contains("loopback")
                              || nicName.Contains("vpn") || nicName.Contains("tailscale") || nicName.Contains("zerotier") || nicName.Contains("tap-") || nicName.Contains("tun");

                foreach (UnicastIPAddressInformation ua in ipProps.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address) || ua.Address.Equals(IPAddress.Any))
                        continue;

                    byte[] bytes = ua.Address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254)
                        continue;

                    string ip = ua.Address.ToString();
                    // The first interface to report an address keeps it, even if a later one would
                    // score higher.
                    if (candidates.Any(c => c.Ip == ip))
                        continue;

                    int score = 0;
                    if (hasGateway) score += 100;
                    if (!looksVirtual) score += 50;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        score += 20;
                    if (bytes[0] == 192 && bytes[1] == 168) score += 10;
                    else if (bytes[0] == 10) score += 5;

                    candidates.Add((score, ip));
                }
            }
        }
        catch
        {
            // Best-effort enumeration; an empty array is acceptable if the OS refuses to enumerate.
        }

        // OrderByDescending is a stable sort, so equal scores keep the order in which the OS
        // listed the interfaces.
        return candidates.OrderByDescending(c => c.Score).Select(c => c.Ip).ToArray();
    }
}
