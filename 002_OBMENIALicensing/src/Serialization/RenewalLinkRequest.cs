using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Request body for POST /saas/apprenewlink.
/// </summary>
public class RenewalLinkRequest
{
    /// <summary>
    /// Both values must be set before sending. The explicit names match the context's snake_case
    /// policy.
    /// </summary>
    [JsonPropertyName("computer_id")]
    public string ComputerId { get; set; } = null!;
    [JsonPropertyName("computer_name")]
    public string ComputerName { get; set; } = null!;
}
