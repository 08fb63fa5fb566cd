/*
 * Data payload of an activation ApiResponse, holding the license_file string.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

public class ActivateResponseData
{
    [JsonPropertyName("license_file")]
    public string LicenseFile { get; set; } = null!;
}
