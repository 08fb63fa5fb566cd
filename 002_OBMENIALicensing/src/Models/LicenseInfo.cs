namespace OBMENIA.Licensing.Models;

/// <summary>
/// Parsed and validated license information from the JWT payload.
/// </summary>
public sealed class LicenseInfo
{
    /// <summary>Raw license key string.</summary>
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>Computer ID this license is tied to.</summary>
    public string ComputerId { get; set; } = string.Empty;

    /// <summary>License type code from the server.</summary>
    public int LicenseType { get; set; }

    /// <summary>License type label from the server, suitable for display in the UI.</summary>
    public string? LicenseTypeName { get; set; }

    /// <summary>Software name (e.g., "SoundVibe").</summary>
    public string Software { get; set; } = string.Empty;

    /// <summary>Software name from the server.</summary>
    public string? SoftwareName { get; set; }

    /// <summary>Software version the license covers (e.g., "1.0.0").</summary>
    public string? SoftwareVersion { get; set; }

    /// <summary>Bitfield of enabled features.</summary>
    public int Features { get; set; }

    /// <summary>Maximum number of zones.</summary>
    public int MaxZones { get; set; }

    /// <summary>Maximum number of AirPlay players.</summary>
    public int MaxAirPlayPlayers { get; set; }

    /// <summary>License expiry date (UTC), or null for permanent licenses.</summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>Software support expiry (UTC), or null if not set.</summary>
    public DateTime? SupportExpiresAt { get; set; }

    /// <summary>Days the software continues to work past license expiry.</summary>
    public int GracePeriodDays { get; set; }

    /// <summary>Maximum product version (e.g., "6.10.100"), or null for no upper limit.</summary>
    public string? MaxVersion { get; set; }

    /// <summary>Newest product version this license covers, as advertised by the server, or null.</summary>
    public string? LatestAllowedVersion { get; set; }

    /// <summary>Download URL for <see cref="LatestAllowedVersion"/>, or null.</summary>
    public string? LatestAllowedDownloadUrl { get; set; }

    /// <summary>Whether this license is a trial license.</summary>
    public bool IsTrial { get; set; }

    /// <summary>Whether this license is an offline license.</summary>
    public bool IsOffline { get; set; }

    /// <summary>Name or email the license is issued to.</summary>
    public string? LicensedTo { get; set; }

    /// <summary>JWT reauthentication deadline (UTC). License must be revalidated before this.</summary>
    public DateTime JwtExpiration { get; set; }

    /// <summary>When this JWT was issued by the server (UTC).</summary>
    public DateTime IssuedAt { get; set; }

    // ============== Computed Properties ==============

    /// <summary>True if no expiry date is set (permanent license).</summary>
    public bool IsPermanent => !ExpiresAt.HasValue;

    /// <summary>True if the license itself has expired.</summary>
    public bool IsLicenseExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;

    /// <summary>True if the JWT reauthentication deadline has passed.</summary>
    public bool IsJwtExpired => JwtExpiration < DateTime.UtcNow;
}
