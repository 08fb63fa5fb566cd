/*
 * Session request body that names the computer by id and hostname, sent as computer_id and
 * computer_name.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

public class SoundMachineSessionRequest
{
    [JsonPropertyName("computer_id")]
    public string ComputerId { get; set; } = null!;
    [JsonPropertyName("computer_name")]
    public string ComputerName { get; set; } = null!;
}
