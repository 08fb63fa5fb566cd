using System.Globalization;

namespace OBMENIA.Api.Services.Discovery;

/// <summary>
/// TXT pairs for the <c>_obmenia._tcp</c> advertisement: schema version, minted instance id, assembly
/// version, auth flag, configured API port.
/// </summary>
public static class ObmeniaTxtRecord
{
    /// <summary>
    /// The port is formatted with the invariant culture so the TXT value is plain digits whatever
    /// the host locale.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Build(
        string instanceId, string version, bool authEnabled, int apiPort) =>
    [
        new("txtvers", "1"),
        new("id", instanceId),
        new("ver", version),
        new("auth", authEnabled ? "1" : "0"),
        new("api", apiPort.ToString(CultureInfo.InvariantCulture)),
    ];
}
