namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Holds the values OBMENIA writes as string vlaues to its "Add Remove Programs" entry.
/// These values are typically, AppName, AppPublisher, and AppVersion
/// </summary>
public class UninstallInfo
{
    /// <summary>
    /// These properties have no JsonPropertyName, so the context's policy writes them as app_name,
    /// app_publisher and app_version.
    /// </summary>
    public string? AppName { get; set; }
    public string? AppPublisher { get; set; }
    public string? AppVersion { get; set; }
    public string? SoftwareName { get; set; }
    public string? ComputerId { get; set; }
    public string? ComputerName { get; set; }
}
