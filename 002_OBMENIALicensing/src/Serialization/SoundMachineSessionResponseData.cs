using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Response data for a sound machine session request.
/// </summary>
public class SoundMachineSessionResponseData
{
    /// <summary>
    /// Sound machine app id.
    /// </summary>
    public string AppId { get; set; } = null!;

    /// <summary>
    /// Sound machine app secret.
    /// </summary>
    public string AppSecret { get; set; } = null!;

    /// <summary>
    /// Session-scoped access token for subsequent requests.
    /// </summary>
    public string AccessToken { get; set; } = null!;
}
