namespace OBMENIA.AirPlay.Mdns;

/// <summary>Publishes and withdraws one or more mDNS service instances.</summary>
public interface IMdnsAdvertiser : IAsyncDisposable
{
    /// <summary>
    /// Publish an instance of <c>_raop._tcp</c> with the given TXT record set.
    /// </summary>
    Task RegisterAsync(
        string instanceName,
        int port,
        IReadOnlyList<KeyValuePair<string, string>> txt,
        CancellationToken ct);

    /// <summary>Stop advertising. Idempotent.</summary>
    Task DeregisterAsync();
}
