using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Serialization;

namespace OBMENIA.Licensing.Services;

/// <summary>
/// Offline activation: produces activation request files and loads signed .lic files
/// bound to this machine.
/// </summary>
public sealed class OfflineActivationService
{
    private readonly IHardwareIdProvider _hwId;
    private readonly LicenseValidator _validator;
    private readonly ILogger<OfflineActivationService> _logger;

    public OfflineActivationService(
        IHardwareIdProvider hwId,
        LicenseValidator validator,
        ILogger<OfflineActivationService> logger)
    {
        _hwId = hwId;
        _validator = validator;
        _logger = logger;
    }

    /// <summary>Write an activation request file for the license server to sign.</summary>
    public string GenerateRequestFile(string licenseKey, string appVersion)
    {
        var request = new OfflineRequest
        {
            KeyString = licenseKey,
            ComputerId = _hwId.GetComputerId(),
            ComputerName = _hwId.GetComputerName(),
            AppVersion = appVersion
        };

        // Uses the source-generated JSON context, so the request type has to be registered in
        // LicensingJsonContext.
        var json = JsonSerializer.Serialize(request, LicensingJsonContext.Default.OfflineRequest);
        _logger.LogInformation("Generated offline activation request file");
        return json;
    }

    /// <summary>
    /// Load a .lic file and verify its contents.
    /// The file is a base64-encoded JSON envelope with format "jwt-ed25519" whose token
    /// is a signed JWT carrying the license terms.
    /// </summary>
    public LicenseInfo? LoadLicenseFile(string licFileContent)
    {
        try
        {
            var trimmed = licFileContent.Trim();
            // The file is base64 text; trimming first strips the surrounding whitespace or line
            // ends that editors and mail tools tend to add.
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(trimmed));

            var envelope = JsonSerializer.Deserialize(decoded, LicensingJsonContext.Default.OfflineLicenseEnvelope);
            if (envelope == null || string.IsNullOrEmpty(envelope.Token))
            {
                _logger.LogWarning("Invalid offline license envelope");
                return null;
            }

            // The format must match exactly, including case; any other format is refused even when
            // a token is present.
            if (envelope.Format != "jwt-ed25519")
            {
                _logger.LogWarning("Unknown offline license format: {Format}", envelope.Format);
                return null;
            }

            // Verify the JWT signature BEFORE trusting or parsing its contents
            var verdict = _validator.VerifySignature(envelope.Token);
            // A Legacy (HS256) verdict is also refused here: offline files must carry an Ed25519
            // signature that verifies against a known key.
            if (verdict != SignatureVerdict.Verified)
            {
                _logger.LogWarning("Offline license signature verification failed");
                return null;
            }

            var license = _validator.ParseJwt(envelope.Token);
            if (license == null)
            {
                _logger.LogWarning("Failed to parse offline JWT token");
                return null;
            }

            var localId = _hwId.GetComputerId();
            // This is the only machine-binding check on this path, done after the signature check
            // so the computer_id claim it relies on has already been verified.
            if (!string.Equals(license.ComputerId, localId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Offline license computer_id mismatch");
                return null;
            }

            // A license loaded from a .lic file is offline regardless of the token's claim.
            license.IsOffline = true;
            _logger.LogInformation("Offline license loaded and verified");
            return license;
        }
        catch (FormatException ex)
        {
            _logger.LogWarning(ex, "Invalid base64 in .lic file");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load offline license file");
            return null;
        }
    }

    /// <summary>
    /// Extract the raw signed JWT from a .lic envelope.
    /// </summary>
    public string? ExtractJwtFromLicFile(string licFileContent)
    {
        try
        {
            var trimmed = licFileContent.Trim();
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(trimmed));
            var envelope = JsonSerializer.Deserialize(decoded, LicensingJsonContext.Default.OfflineLicenseEnvelope);
            // Does no signature, format or machine check; the returned token is unverified until
            // it has passed VerifySignature.
            return envelope?.Token;
        }
        catch
        {
            return null;
        }
    }
}
