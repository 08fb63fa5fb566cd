namespace OBMENIA.Licensing.Models;

/// <summary>
/// Result of the local license check performed on app startup and periodically.
/// </summary>
public sealed class LicenseCheckResult
{
    /// <summary>Overall license status.</summary>
    public LicenseStatus Status { get; set; }

    /// <summary>Parsed JWT payload (if a license file exists).</summary>
    public LicenseInfo? License { get; set; }

    /// <summary>Days remaining (for trial or grace period countdown).</summary>
    public int? DaysRemaining { get; set; }

    /// <summary>Human-readable status message.</summary>
    public string? Message { get; set; }

    /// <summary>Creates a result indicating no license is present.</summary>
    public static LicenseCheckResult None(string? message = null) => new()
    {
        Status = LicenseStatus.None,
        Message = message ?? "No license found."
    };

    /// <summary>Creates a result indicating a valid license.</summary>
    public static LicenseCheckResult Valid(LicenseInfo license) => new()
    {
        Status = LicenseStatus.Valid,
        License = license
    };

    /// <summary>Creates a result indicating an active trial.</summary>
    public static LicenseCheckResult TrialActive(LicenseInfo license, int daysRemaining) => new()
    {
        Status = LicenseStatus.Trial,
        License = license,
        DaysRemaining = daysRemaining,
        Message = $"Trial — {daysRemaining} days remaining"
    };

    /// <summary>Creates a result indicating a trial has expired.</summary>
    public static LicenseCheckResult TrialExpired() => new()
    {
        Status = LicenseStatus.TrialExpired,
        Message = "Your trial has expired. Please purchase a license to continue."
    };

    /// <summary>Creates a result indicating the license is in its grace period.</summary>
    public static LicenseCheckResult InGracePeriod(LicenseInfo license, int daysRemaining) => new()
    {
        Status = LicenseStatus.GracePeriod,
        License = license,
        DaysRemaining = daysRemaining,
        Message = $"License expired. Grace period — {daysRemaining} days remaining."
    };

    /// <summary>Creates a result indicating the license has expired.</summary>
    public static LicenseCheckResult Expired(string? message = null) => new()
    {
        Status = LicenseStatus.Expired,
        Message = message ?? "Your license has expired."
    };

    /// <summary>
    /// Creates a result with an explicit status and message — the generic
    /// escape hatch for the failure paths that don't need their own factory.
    /// </summary>
    public static LicenseCheckResult WithStatus(LicenseStatus status, string message) => new()
    {
        Status = status,
        Message = message
    };
}
