/*
 * Deactivation request body that identifies the computer by id and name under snake_case keys.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

public class DeactivateRequest
{
    [JsonPropertyName("computer_id")]
    public string ComputerId { get; set; } = null!;
    [JsonPropertyName("computer_name")]
    public string ComputerName { get; set; } = null!;
}
