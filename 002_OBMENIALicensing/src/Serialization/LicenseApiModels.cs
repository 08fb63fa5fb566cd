using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Shared license server API contract models.
/// These POCOs are serialized via <see cref="LicensingJsonContext"/> for AOT safety.
/// </summary>

// ── Request models ──────────────────────────────────────────────────────────

public sealed class RenewalLinkRequest
{
    /// <summary>
    /// LicenseKey defaults to empty rather than null, so a request built without a key still
    /// serializes the property with an empty value.
    /// </summary>
    public string LicenseKey { get; set; } = string.Empty;
    public string? ComputerId { get; set; }
    public string? ComputerName { get; set; }
    public string? AppVersion { get; set; }
}

/// <summary>
/// Captures the fields needed for a Sound Machine online session request.
/// </summary>
public sealed class SoundMachineSessionRequest
{
    /// <summary>The license key for this installation.</summary>
    public string? LicenseKey { get; set; }

    /// <summary>The registered software product ID.</summary>
    public string SoftwareName { get; set; } = string.Empty;

    /// <summary>The hardware ID of this machine.</summary>
    public string ComputerId { get; set; } = string.Empty;

    /// <summary>The human-readable machine name.</summary>
    public string ComputerName { get; set; } = "Unknown";

    /// <summary>The version of this app.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>Sound Machine SyncPlayers username.</summary>
    public string SmUsername { get; set; } = string.Empty;

    /// <summary>Sound Machine SyncPlayers password.</summary>
    public string SmPassword { get; set; } = string.Empty;
}

// ── Response models ─────────────────────────────────────────────────────────

public sealed class ActivateResponseData
{
    /// <summary>
    /// Empty by default so a response missing the license file deserializes to an empty string, not
    /// null; callers test length rather than null.
    /// </summary>
    public string LicenseFile { get; set; } = string.Empty;
    public int LicenseType { get; set; }
    public int Features { get; set; }
    public string? ExpiresAt { get; set; }
    public string? SupportExpiresAt { get; set; }
    public string? LatestAllowedVersion { get; set; }
    public string? LatestAllowedDownloadUrl { get; set; }
}

/// <summary>
/// Same license fields as the activation response plus Valid and GracePeriodRemaining;
/// GracePeriodRemaining is nullable so an absent value stays distinct from zero.
/// </summary>
public sealed class ValidateResponseData
{
    public bool Valid { get; set; }
    public string LicenseFile { get; set; } = string.Empty;
    public int LicenseType { get; set; }
    public int Features { get; set; }
    public string? ExpiresAt { get; set; }
    public int? GracePeriodRemaining { get; set; }
    public string? SupportExpiresAt { get; set; }
    public string? LatestAllowedVersion { get; set; }
    public string? LatestAllowedDownloadUrl { get; set; }
}

public sealed class DeactivateResponseData
{
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// CheckoutUrl is the only non-nullable field here; the renewal details may be absent and stay
/// null.
/// </summary>
public sealed class RenewalLinkResponseData
{
    public string CheckoutUrl { get; set; } = string.Empty;
    public string? LicenseTypeName { get; set; }
    public string? SupportExpiresAt { get; set; }
    public int? RenewalDays { get; set; }
}

/// <summary>
/// Carries no LicenseType; Trial and Status describe the trial state instead.
/// </summary>
public sealed class TrialResponseData
{
    public string LicenseFile { get; set; } = string.Empty;
    public bool Trial { get; set; }
    public int Features { get; set; }
    public string? ExpiresAt { get; set; }
    public string? Status { get; set; }
}

// ── Offline envelope ─────────────────────────────────────────────────────────

public sealed class OfflineLicenseEnvelope
{
    /// <summary>
    /// Version and Format are plain values with no checks here, so readers of the envelope must
    /// handle unknown versions or formats themselves.
    /// </summary>
    public int Version { get; set; }
    public string Format { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}
