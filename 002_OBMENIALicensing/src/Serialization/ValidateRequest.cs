using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Request payload for POST /license/validate.
/// </summary>
public class ValidateRequest
{
    /// <summary>
    /// The activated license key.
    /// </summary>
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = null!;

    /// <summary>
    /// Unique computer identifier.
    /// </summary>
    [JsonPropertyName("computer_id")]
    public string ComputerId { get; set; } = null!;

    /// <summary>
    /// Computer hostname.
    /// </summary>
    [JsonPropertyName("computer_name")]
    public string ComputerName { get; set; } = null!;
}
