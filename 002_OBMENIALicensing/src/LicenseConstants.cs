/*
 * Collects the fixed strings the licensing code shares: the service and purchase endpoints, the
 * product name, the folder and file names for stored license state, and the Ed25519 public keys
 * whose signatures are trusted.
 */
namespace OBMENIA.Licensing;

public static class LicenseConstants
{
    public const string ApiBaseUrl = "https://cc.vendor.example";

    public const string SoftwareName = "Multi Zone Audio Player";
    public const string AppDataFolder = "OBMENIA";
    public const string LicenseFileName = "license.dat";
    public const string TrialUsedFileName = "trial-used.dat";
    public const string ValidatedVersionFileName = "validated-version.dat";
    public const string ClockFileName = "clock.dat";
    public const string PurchaseUrl = "https://vendor.example/en/buy/";

    // Ed25519 trusted signing public keys (SubjectPublicKeyInfo).
    public static readonly string[] SigningPublicKeys =
    {
        "MCowBQYDK2VwAyEAphWgXLnxmFeb20RIVdOA0ieFs2p1Hiym3le8HUN1Cno=",
        "MCowBQYDK2VwAyEAP4FUFquuN+fME5NxYgWizYtZyqgsW8MZVAupRks7iho=",
    };
}
