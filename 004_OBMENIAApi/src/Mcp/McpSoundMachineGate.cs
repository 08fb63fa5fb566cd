using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Mcp;

/// <summary>
/// The SoundMachine license gate for McpTools, which bypasses
/// <c>EffectsController</c>'s HTTP-only gate (its functions call
/// <c>IEffectManager</c> directly).
/// </summary>
internal static class McpSoundMachineGate
{
    /// <summary>Returned verbatim by gated tools when the license lacks the feature.</summary>
    public const string LicenseError = "Error: SoundMachine is not included in your license.";

    /// <summary>Null when the license is valid for SoundMachine, else the tool error text.</summary>
    public static string? Check(LicenseManager licenseManager)
        => Check(LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.SoundMachine));

    /// <summary>
    /// Split out from the LicenseManager overload so the message mapping can be exercised with a
    /// plain bool.
    /// </summary>
    internal static string? Check(bool licensed)
        => licensed ? null : LicenseError;
}
