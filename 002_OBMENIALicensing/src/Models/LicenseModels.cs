namespace OBMENIA.Licensing.Models;

/// <summary>License status checked by the application on startup and periodically.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Members take implicit values in declaration order, so inserting one renumbers every later
    /// member. None is 0, the default for an unset Status.
    /// </summary>
    None,
    Trial,
    /// <summary>
    /// The TrialExpired factory builds this status without any LicenseInfo attached.
    /// </summary>
    TrialExpired,
    Valid,
    /// <summary>
    /// An expired license that still works; the InGracePeriod factory fills DaysRemaining with the
    /// days left.
    /// </summary>
    GracePeriod,
    Expired,
    Blocked,
    Revoked,
    VersionGated,
    SupportExpired,
    /// <summary>
    /// The license must be revalidated online before any feature is granted.
    /// </summary>
    NeedsValidation
}

/// <summary>Activation response.</summary>
public sealed class ActivationResult
{
    /// <summary>Whether activation succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Base64-encoded JWT license.</summary>
    public string? LicenseFile { get; set; }

    /// <summary>License type code.</summary>
    public int LicenseType { get; set; }

    /// <summary>Bitfield of enabled feature flags.</summary>
    public int Features { get; set; }

    /// <summary>License expiry (ISO 8601 UTC), or null for permanent.</summary>
    public string? ExpiresAt { get; set; }

    /// <summary>Software support expiry (ISO 8601 UTC), or null if not set.</summary>
    public string? SupportExpiresAt { get; set; }

    /// <summary>Error code when Success is false.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Error message when Success is false.</summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>Online validation response.</summary>
public sealed class ValidationResult
{
    /// <summary>Whether the request was processed.</summary>
    public bool Success { get; set; }

    /// <summary>Whether the license is valid.</summary>
    public bool Valid { get; set; }

    /// <summary>Fresh base64-encoded JWT (if license is still valid).</summary>
    public string? LicenseFile { get; set; }

    /// <summary>License type.</summary>
    public int LicenseType { get; set; }

    /// <summary>Bitfield of enabled feature flags.</summary>
    public int Features { get; set; }

    /// <summary>License expiry (ISO 8601 UTC), or null for permanent.</summary>
    public string? ExpiresAt { get; set; }

    /// <summary>Days left in grace period, or null.</summary>
    public int? GracePeriodRemaining { get; set; }

    /// <summary>Software support expiry (ISO 8601 UTC), or null if not set.</summary>
    public string? SupportExpiresAt { get; set; }

    /// <summary>Error code when Success is false.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Error message when Success is false.</summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>Trial start response.</summary>
public sealed class TrialResult
{
    /// <summary>Whether the request was processed.</summary>
    public bool Success { get; set; }

    /// <summary>Whether the server flagged this as a trial activation (true) or as a re-validation of an existing paid license (false).</summary>
    public bool Trial { get; set; }

    /// <summary>Base64-encoded JWT trial license.</summary>
    public string? LicenseFile { get; set; }

    /// <summary>Bitfield of enabled feature flags.</summary>
    public int Features { get; set; }

    /// <summary>Trial expiry (ISO 8601 UTC), or null for non-trial licenses.</summary>
    public string? ExpiresAt { get; set; }

    /// <summary>Outcome label for the client, or null when the server did not send one.</summary>
    public string? Status { get; set; }

    /// <summary>Error code when Success is false.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Error message when Success is false.</summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Request body for an offline (air-gapped) activation request file.
/// </summary>
public sealed class OfflineRequest
{
    /// <summary>License key the customer is activating.</summary>
    public string KeyString { get; set; } = string.Empty;

    /// <summary>15-digit fingerprint returned by <c>IHardwareIdProvider.GetComputerId()</c>.</summary>
    public string ComputerId { get; set; } = string.Empty;

    /// <summary>Display label for this machine (from <c>IHardwareIdProvider.GetComputerName()</c>).</summary>
    public string ComputerName { get; set; } = "Unknown";

    /// <summary>Application display version, e.g., "6.13.31".</summary>
    public string AppVersion { get; set; } = string.Empty;
}

/// <summary>
/// Result of creating a SoundMachine session for a license. Carries the session
/// credentials the app uses to authenticate the user against SoundMachine.
/// </summary>
public sealed class SoundMachineSessionResult
{
    /// <summary>True if the session was issued.</summary>
    public bool Success { get; set; }

    /// <summary>Server-issued application identifier.</summary>
    public string? AppId { get; set; }

    /// <summary>Server-issued application secret.</summary>
    public string? AppSecret { get; set; }

    /// <summary>Bearer token for the issued session.</summary>
    public string? AccessToken { get; set; }

    /// <summary>Error code when <see cref="Success"/> is false.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Error message when <see cref="Success"/> is false.</summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Result of fetching a one-time renewal link for a customer whose paid license is in
/// the expired / grace phase. <see cref="CheckoutUrl"/> is the hosted checkout the user
/// navigates to in their browser.
/// </summary>
public sealed class RenewalLinkResult
{
    /// <summary>True if the key was recognised and is eligible for renewal.</summary>
    public bool Success { get; set; }

    /// <summary>Hosted checkout URL for the renewal.</summary>
    public string? CheckoutUrl { get; set; }

    /// <summary>Optional convenience fields — populated when present.</summary>
    public string? LicenseTypeName { get; set; }
    /// <summary>
    /// Kept as an unparsed ISO 8601 string, like the other server response models.
    /// </summary>
    public string? SupportExpiresAt { get; set; }

    /// <summary>Optional — populated when the server emits <c>renewalDays</c>.</summary>
    public int? RenewalDays { get; set; }

    /// <summary>Error code emitted by the server when this key cannot be renewed, e.g. <c>INVALID_KEY</c>, <c>KEY_REVOKED</c> or <c>RENEWAL_UNAVAILABLE</c>.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Human-readable message accompanying <see cref="ErrorCode"/>, suitable for direct display to the user.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>True when the failure is a permanent answer about this key — it cannot ever be renewed — as opposed to a transient response. Callers should stop offering the renew action in that case.</summary>
    public bool IsPermanentlyUnavailable =>
        ErrorCode == "INVALID_KEY" || ErrorCode == "KEY_REVOKED" || ErrorCode == "RENEWAL_UNAVAILABLE";
}
