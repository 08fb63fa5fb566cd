using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Response data from a trial activation request.
/// </summary>
public class TrialResponseData
{
    /// <summary>
    /// Whether the request is for a trial license.
    /// </summary>
    public bool Trial { get; set; }

    /// <summary>
    /// License file contents.
    /// </summary>
    public string LicenseFile { get; set; } = null!;

    /// <summary>
    /// The features enabled by the license, encoded as an int.
    /// </summary>
    public int Features { get; set; }

    /// <summary>
    /// Expiration date of the license.
    /// </summary>
    public string? ExpiresAt { get; set; }

    /// <summary>
    /// the current status of the license.
    /// </summary>
    public string? Status { get; set; }
}
