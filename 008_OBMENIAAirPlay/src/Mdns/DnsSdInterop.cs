/*
 * Declares the Windows dnsapi.dll DNS-SD bindings: a call that builds a native service instance,
 * its matching free, the instance's unmanaged layout and status codes. A constructed instance
 * lives in native memory and must be released with DnsServiceFreeInstance.
 */
using System.Runtime.InteropServices;

namespace OBMENIA.AirPlay.Mdns;

static partial class DnsSdInterop
{
    public const uint DNS_QUERY_REQUEST_VERSION1 = 1;

    public const uint DNS_REQUEST_PENDING = 9506;

    public const uint ERROR_SUCCESS = 0;

    [LibraryImport("dnsapi.dll")]
    public static unsafe partial void DnsServiceFreeInstance(DNS_SERVICE_INSTANCE* pInstance);

    /// <summary>
    /// Strings cross as UTF-16, so keys and values must each point to dwPropertiesCount entries.
    /// </summary>
    [LibraryImport("dnsapi.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial DNS_SERVICE_INSTANCE* DnsServiceConstructInstance(string pServiceName, string pHostName,
        uint* pIp4, byte* pIp6, ushort wPort, ushort wPriority, ushort wWeight, uint dwPropertiesCount,
        char** keys, char** values);

    public unsafe struct DNS_SERVICE_INSTANCE
    {
        public char* pszInstanceName;

        public char* pszHostName;

        public uint* ip4Address;

        public byte* ip6Address;

        public ushort wPort;

        public ushort wPriority;

        public ushort wWeight;

        public uint dwPropertyCount;

        public char** keys;

        public char** values;

        public uint dwInterfaceIndex;
    }
}
