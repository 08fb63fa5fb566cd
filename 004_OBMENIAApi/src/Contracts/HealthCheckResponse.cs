namespace OBMENIA.Api.Contracts;

/// <summary>
///     Health check response with system status
/// </summary>
public sealed record HealthCheckResponse
{
    /// <summary>
    ///     Gets the health status indicating whether the API is functioning correctly
    /// </summary>
    /// <value>Default is "ok"</value>
    public string Status { get; init; } = "ok";

    /// <summary>
    ///     Gets the current version of the OBMENIA API
    /// </summary>
    /// <value>Semantic version number</value>
    public string Version { get; init; } = "1.0.0";

    /// <summary>
    ///     Gets or initializes the build time of the current API version.
    /// </summary>
    /// <value>Build timestamp</value>
    public string BuildTime { get; init; } = string.Empty;

    /// <summary>
    ///     Gets or initializes a value indicating whether the internet is reachable.
    /// </summary>
    /// <value>True if online, false if offline, null if status unknown</value>
    public bool? InternetOnline { get; init; }
}
