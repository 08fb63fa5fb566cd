/*
 * Turns a three-part JWT into a LicenseInfo, checks that a license belongs to this machine and is
 * still inside its token and license dates, and classifies the token's signature. ParseJwt decodes
 * only the payload segment, while VerifySignature reads only the header and signature segments;
 * the offline loader runs VerifySignature first and parses only a Verified token. ValidateLocally
 * does the machine and token-expiry checks, then hands off to EvaluateDates, which reads the clock
 * from the shared TimeProvider. ParseJwt and VerifySignature log and return null or Invalid on
 * failure instead of throwing.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Models;

namespace OBMENIA.Licensing.Services;

/// <summary>
/// Parses and validates license tokens (JWT, EdDSA signed).
/// Used by both online (API response) and offline (.lic file) paths.
/// </summary>
public sealed class LicenseValidator
{
    private readonly ILogger<LicenseValidator> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Base64 strings expected to decode to 44 bytes each; VerifySignature skips any that don't and
    /// accepts a token as soon as one key verifies it.
    /// </summary>
    private readonly IReadOnlyList<string> _signingPublicKeys;

    public LicenseValidator(ILogger<LicenseValidator> logger, TimeProvider? timeProvider = null)
        : this(logger, timeProvider, LicenseConstants.SigningPublicKeys)
    {
    }

    /// <summary>Lets callers supply their own signing public keys instead of the
    /// compiled-in ones.</summary>
    internal LicenseValidator(
        ILogger<LicenseValidator> logger,
        TimeProvider? timeProvider,
        IReadOnlyList<string> signingPublicKeys)
    {
        _logger = logger;
        // Without a supplied provider every date check uses the system clock; a supplied one
        // replaces it for every reading of now in this class.
        _time = timeProvider ?? TimeProvider.System;
        _signingPublicKeys = signingPublicKeys;
    }

    /// <summary>
    /// Parse JWT payload claims without signature verification.
    /// For online path, the JWT comes from license service over HTTPS — transport trust is sufficient.
    /// For offline .lic file, additionally verify computer_id after parsing.
    /// </summary>
    public LicenseInfo? ParseJwt(string jwt)
    {
        try
        {
            // Split has no limit, so a token with an extra or missing dot gives a count other than
            // 3 and yields null.
            var parts = jwt.Split('.');
            if (parts.Length != 3)
            {
                _logger.LogWarning("Invalid JWT format: expected 3 parts, got {Count}", parts.Length);
                return null;
            }

            // Invalid base64 throws FormatException here, which the catch below turns into null.
            var payloadJson = Base64UrlDecode(parts[1]);
            using var doc = System.Text.Json.JsonDocument.Parse(payloadJson);
            var root = doc.RootElement;

            // Missing or wrongly typed claims become null, 0 or false through the helpers, and
            // sub, aud and computer_id fall back to an empty string; a zero or missing expires_at
            // or support_expires_at becomes null, while a missing exp or iat becomes
            // DateTime.MinValue.
            return new LicenseInfo
            {
                LicenseKey = GetString(root, "sub") ?? string.Empty,
                Software = GetString(root, "aud") ?? string.Empty,
                ComputerId = GetString(root, "computer_id") ?? string.Empty,
                LicenseType = GetInt(root, "license_type"),
                LicenseTypeName = GetString(root, "license_type_name"),
                SoftwareName = GetString(root, "software_name"),
                SoftwareVersion = GetString(root, "software_version"),
                Features = GetInt(root, "features"),
                MaxZones = GetInt(root, "max_zones"),
                MaxAirPlayPlayers = GetInt(root, "max_airplay_players"),
                GracePeriodDays = GetInt(root, "grace_period_days"),
                MaxVersion = GetString(root, "max_version"),
                LatestAllowedVersion = GetString(root, "latest_allowed_version"),
                LatestAllowedDownloadUrl = GetString(root, "latest_allowed_download_url"),
                IsTrial = GetBool(root, "trial"),
                IsOffline = GetBool(root, "offline"),
                LicensedTo = GetString(root, "licensed_to"),
                ExpiresAt = GetLong(root, "expires_at") is var exp && exp != 0 ? UnixToDateTime(exp) : null,
                SupportExpiresAt = GetLong(root, "support_expires_at") is var sup && sup != 0 ? UnixToDateTime(sup) : null,
                JwtExpiration = UnixToDateTime(GetLong(root, "exp")),
                IssuedAt = UnixToDateTime(GetLong(root, "iat"))
            };
        }
        catch (Exception ex)
        {
            // Any failure ends here, including malformed JSON and a number too large for GetInt32
            // or GetInt64.
            _logger.LogWarning(ex, "Failed to parse JWT claims");
            return null;
        }
    }

    /// <summary>
    /// Validate license locally: check JWT expiry and computer ID match.
    /// Does NOT perform signature verification (JWT from server over HTTPS is trusted).
    /// </summary>
    public LicenseCheckResult ValidateLocally(LicenseInfo license, string localComputerId)
    {
        // Check if license is bound to a different machine
        if (!string.Equals(license.ComputerId, localComputerId, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison above ignores case, so machine IDs that differ only in letter case
            // are treated as the same machine.
            _logger.LogWarning(
                "Computer ID mismatch: license={LicenseId}, local={LocalId}",
                license.ComputerId, localComputerId);
            return LicenseCheckResult.None("License was activated on a different machine.");
        }

        // Check JWT exp (signed validity window)
        if (license.JwtExpiration < _time.GetUtcNow().UtcDateTime)
        {
            // An expired token is not rejected but flagged NeedsValidation; a missing exp, parsed
            // as DateTime.MinValue, is earlier than any real time and also lands here.
            return LicenseCheckResult.WithStatus(
                LicenseStatus.NeedsValidation,
                "License token expired. Contacting server...");
        }

        // Check license expiry dates locally
        return EvaluateDates(license);
    }

    /// <summary>
    /// Evaluate trial/expiry/grace dates against the current time.
    /// </summary>
    public LicenseCheckResult EvaluateDates(LicenseInfo license)
    {
        // One clock reading is used for every comparison below so the branches agree with each
        // other.
        var now = _time.GetUtcNow().UtcDateTime;

        if (license.IsTrial)
        {
            if (license.ExpiresAt.HasValue)
            {
                // Partial days round up: an expiry 36 hours ahead gives 1.5 days and so 2 days
                // left, while one hour past gives about -0.04, which rounds to 0 and reports
                // TrialExpired.
                var trialDaysLeft = (int)Math.Ceiling((license.ExpiresAt.Value - now).TotalDays);
                if (trialDaysLeft <= 0)
                    return LicenseCheckResult.TrialExpired();

                return LicenseCheckResult.TrialActive(license, trialDaysLeft);
            }
            // A trial with no expires_at claim is reported as active with a fixed 30 days left.
            return LicenseCheckResult.TrialActive(license, 30);
        }

        // Past this check a license must carry ExpiresAt, since the expiry test reads .Value and
        // this method catches nothing.
        if (license.IsPermanent)
        {
            return LicenseCheckResult.Valid(license);
        }

        // Time-based license — check expiry
        if (license.ExpiresAt!.Value < now)
        {
            // Overdue days round down: with GracePeriodDays 7 and an expiry 2.5 days ago, overdue
            // is 2 and graceLeft is 5; at 7 full days overdue graceLeft is 0 and the result is
            // Expired.
            var overdue = (int)Math.Floor((now - license.ExpiresAt.Value).TotalDays);
            var graceLeft = license.GracePeriodDays - overdue;
            if (graceLeft > 0)
                return LicenseCheckResult.InGracePeriod(license, graceLeft);

            return LicenseCheckResult.Expired("Your license has expired and the grace period has ended.");
        }

        return LicenseCheckResult.Valid(license);
    }

    /// <summary>
    /// Verify the JWT signature against the compiled-in public keys. A valid signature returns
    /// <see cref="SignatureVerdict.Verified"/>, an HS256 token returns <see cref="SignatureVerdict.Legacy"/>;
    /// anything else is <see cref="SignatureVerdict.Invalid"/>.
    /// </summary>
    public SignatureVerdict VerifySignature(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3)
            {
                _logger.LogWarning("License JWT has {Count} segments, expected 3", parts.Length);
                return SignatureVerdict.Invalid;
            }

            // Read the header `alg` so an HS256 JWT is classified Legacy without ever
            // attempting a crypto verify.
            using var headerJson = JsonDocument.Parse(Base64UrlDecodeBytes(parts[0]));
            // A missing or non-string alg becomes null, which fails both comparisons below and
            // returns Invalid.
            string? alg = headerJson.RootElement.TryGetProperty("alg", out var algEl) && algEl.ValueKind == JsonValueKind.String
                ? algEl.GetString()
                : null;

            // Legacy is returned without looking at the signature bytes at all, so callers decide
            // what a Legacy token is worth.
            if (alg == "HS256")
                return SignatureVerdict.Legacy;

            if (alg != "EdDSA")
            {
                _logger.LogWarning("License JWT 'alg' header is not EdDSA or HS256: {Alg}", alg);
                return SignatureVerdict.Invalid;
            }

            // The signed message is the header and payload segments exactly as received, still
            // base64url text, joined by a dot; decoding and re-encoding them could change the
            // bytes and fail verification.
            var message = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            var signature = Base64UrlDecodeBytes(parts[2]);
            // Ed25519 signatures are 64 bytes, so other lengths are rejected before any key is
            // tried.
            if (signature.Length != 64)
            {
                _logger.LogWarning("License JWT signature is {Length} bytes, expected 64", signature.Length);
                return SignatureVerdict.Invalid;
            }

            // Try each compiled-in key until one verifies.
            foreach (var keyBase64 in _signingPublicKeys)
            {
                // A key string that is not valid base64 throws here; the outer catch then returns
                // Invalid and the remaining keys are not tried.
                var spki = Convert.FromBase64String(keyBase64);
                if (spki.Length != 44)
                {
                    _logger.LogWarning("Skipping malformed signing public key (DER length {Length}, expected 44)", spki.Length);
                    continue;
                }

                // Reads 32 key bytes starting at offset 12, which is the tail of the 44-byte
                // buffer; the leading 12 bytes are skipped.
                var raw = new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(spki, 12);
                var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
                // Passing false sets the signer up to verify rather than sign.
                verifier.Init(false, raw);
                verifier.BlockUpdate(message, 0, message.Length);
                if (verifier.VerifySignature(signature))
                    return SignatureVerdict.Verified;
            }

            // Reached when no key matched, which includes an empty key list and a list whose keys
            // were all skipped as malformed.
            _logger.LogWarning("License JWT signature did not match any known public key");
            return SignatureVerdict.Invalid;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License JWT signature verification threw");
            return SignatureVerdict.Invalid;
        }
    }

    /// <summary>
    /// Maps base64url to standard base64 and restores padding: a 6-character segment (remainder 2)
    /// gets "==" and a 7-character one gets "="; a remainder of 1 is left as is and
    /// FromBase64String throws FormatException.
    /// </summary>
    private static byte[] Base64UrlDecodeBytes(string input)
    {
        var b64 = input.Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4)
        {
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
        }
        return Convert.FromBase64String(b64);
    }

    #region Helpers

    /// <summary>
    /// Same decoding as Base64UrlDecodeBytes, then reads the bytes as UTF-8 text for
    /// JsonDocument.Parse.
    /// </summary>
    private static string Base64UrlDecode(string input)
    {
        var b64 = input.Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4)
        {
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
        }
        var bytes = Convert.FromBase64String(b64);
        return Encoding.UTF8.GetString(bytes);
    }

    private static string? GetString(System.Text.Json.JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var val)) return null;
        return val.ValueKind == System.Text.Json.JsonValueKind.String ? val.GetString() : null;
    }

    private static int GetInt(System.Text.Json.JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var val)) return 0;
        // GetInt32 throws for a number with a fraction or outside Int32 range; that exception
        // reaches ParseJwt's catch, so the whole parse yields null.
        return val.ValueKind == System.Text.Json.JsonValueKind.Number ? val.GetInt32() : 0;
    }

    private static long GetLong(System.Text.Json.JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var val)) return 0;
        // As in GetInt, a number that is not a whole Int64 throws and fails the whole parse.
        return val.ValueKind == System.Text.Json.JsonValueKind.Number ? val.GetInt64() : 0;
    }

    private static bool GetBool(System.Text.Json.JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var val)) return false;
        // Only a JSON true gives true; a string such as "true" or a number gives false.
        return val.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            _ => false
        };
    }

    private static DateTime UnixToDateTime(long unixSeconds)
    {
        // Zero maps to DateTime.MinValue rather than the Unix epoch, so absent exp or iat claims
        // compare earlier than any real time; values outside the range FromUnixTimeSeconds accepts
        // throw and are caught by ParseJwt.
        if (unixSeconds == 0) return DateTime.MinValue;
        return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
    }

    #endregion
}
