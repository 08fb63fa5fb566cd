/*
 * Activation request body with computer id, computer name and app version, each sent under the
 * snake_case key its attribute names.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

public class ActivateRequest
{
    [JsonPropertyName("computer_id")]
    public string ComputerId { get; set; } = null!;
    [JsonPropertyName("computer_name")]
    public string ComputerName { get; set; } = null!;
    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = null!;
}
