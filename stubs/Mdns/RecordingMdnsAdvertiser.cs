// Stand-in for the Windows DNS-SD host service (dnsapi.dll DnsServiceRegister) off Windows:
// records and logs the registration and sends nothing, so no multicast leaves the machine.
using Microsoft.Extensions.Logging;

namespace OBMENIA.AirPlay.Mdns;

public sealed class RecordingMdnsAdvertiser(ILogger logger, string serviceType = "_raop._tcp") : IMdnsAdvertiser
{
    public string? InstanceName { get; private set; }

    public int Port { get; private set; }

    public IReadOnlyList<KeyValuePair<string, string>> Txt { get; private set; } = [];

    public bool IsRegistered { get; private set; }

    public Task RegisterAsync(string instanceName, int port, IReadOnlyList<KeyValuePair<string, string>> txt, CancellationToken ct)
    {
        if (IsRegistered)
            throw new InvalidOperationException("already registered");
        (InstanceName, Port, Txt, IsRegistered) = (instanceName, port, txt, true);
        logger.LogInformation("mDNS stand-in: {Instance}.{Service}.local on port {Port} recorded, not advertised ({Txt})",
            instanceName, serviceType, port, string.Join(' ', txt.Select(kv => $"{kv.Key}={kv.Value}")));
        return Task.CompletedTask;
    }

    public Task DeregisterAsync()
    {
        IsRegistered = false;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(DeregisterAsync());
}
