using OBMENIA.AirPlay.Crypto;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>The TXT record of the <c>_raop._tcp</c> registration: what this receiver accepts.</summary>
internal static class RaopTxtRecord
{
    public static IReadOnlyList<KeyValuePair<string, string>> Build(string version, string model, bool password) =>
    [
        new("txtvers", "1"),
        new("ch", "2"),
        // Codecs: ALAC only (1); encryption: none (0) and, when the AirPort key is present, RSA (1).
        new("cn", "1"),
        new("et", RaopCrypto.HasKey ? "0,1" : "0"),
        // Metadata: text (0) and artwork (1).
        new("md", "0,1"),
        new("pw", password ? "true" : "false"),
        new("sr", "44100"),
        new("ss", "16"),
        new("tp", "UDP"),
        new("vn", "3"),
        new("vs", version),
        new("am", model),
        new("da", "true"),
        new("sv", "false"),
    ];
}
