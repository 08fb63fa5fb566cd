using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Response data from POST /saas/apprenewlink.
/// </summary>
public class RenewalLinkResponseData
{
    /// <summary>
    /// Short-lived renewal link URL, or null when not applicable.
    /// </summary>
    [JsonPropertyName("renewal_link")]
    public string? RenewalLink { get; set; }
}
