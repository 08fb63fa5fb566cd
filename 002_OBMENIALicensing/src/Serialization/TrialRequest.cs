using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Request body for a trial activation request.
/// </summary>
public class TrialRequest
{
    /// <summary>
    /// The application name.
    /// </summary>
    public string SoftwareName { get; set; } = null!;

    /// <summary>
    /// Unique computer identifier.
    /// </summary>
    public string ComputerId { get; set; } = null!;

    /// <summary>
    /// Computer hostname.
    /// </summary>
    public string ComputerName { get; set; } = null!;

    /// <summary>
    /// Application version.
    /// </summary>
    public string AppVersion { get; set; } = null!;
}
