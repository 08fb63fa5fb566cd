namespace OBMENIA.Api.UkraineAlarm;

/// <summary>
/// Result monad for the HTTP call.
/// </summary>
/// <param name="Value">Value.</param>
/// <param name="Error">Error.</param>
/// <param name="RetryAfter">Retry-after interval.</param>
/// <typeparam name="T">Result type.</typeparam>
public sealed record UkraineAlarmResult<T>(T? Value, UkraineAlarmError Error, TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Success.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <returns>Object.</returns>
    public static UkraineAlarmResult<T> Ok(T value) => new(value, UkraineAlarmError.None);

    /// <summary>
    /// Fail.
    /// </summary>
    /// <param name="error">Error.</param>
    /// <param name="retryAfter">Retry interval.</param>
    /// <returns>Failure monad.</returns>
    public static UkraineAlarmResult<T> Fail(UkraineAlarmError error, TimeSpan? retryAfter = null) => new(default, error, retryAfter);
}

/// <summary>
/// Parsed alert snapshot: (regionId, alertType) -> alert levels.
/// </summary>
public sealed class AlertSnapshot(IReadOnlyDictionary<(string RegionId, string AlertType), IReadOnlyList<string>> alerts)
{
    /// <summary>
    /// Gets the empty snapshot.
    /// </summary>
    public static AlertSnapshot Empty { get; } = new(new Dictionary<(string, string), IReadOnlyList<string>>());

    /// <summary>
    /// Gets the alerts.
    /// </summary>
    public IReadOnlyDictionary<(string RegionId, string AlertType), IReadOnlyList<string>> Alerts { get; } = alerts;

    /// <summary>
    /// Gets the count of distinct regions with non-empty alert level lists.
    /// </summary>
    public int ActiveRegionCount => Alerts.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key.RegionId).Distinct(StringComparer.Ordinal).Count();
}

/// <summary>
/// Region alerts dto.
/// </summary>
public sealed class UkraineAlarmRegionAlerts
{
    /// <summary>
    /// Gets or sets the region id.
    /// </summary>
    public string? RegionId { get; set; }

    /// <summary>
    /// Gets or sets the active alerts.
    /// </summary>
    public List<UkraineAlarmActiveAlert> ActiveAlerts { get; set; }
}

/// <summary>
/// Active alert container
/// </summary>
public sealed class UkraineAlarmActiveAlert
{
    /// <summary>
    /// Gets or sets the type.
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// Gets or sets the active alert levels.
    /// </summary>
    public List<UkraineAlarmAlertLevel> ActiveAlertLevels { get; set; }
}

/// <summary>
/// Alert level container
/// </summary>
public sealed class UkraineAlarmAlertLevel
{
    /// <summary>
    /// Gets or sets the alert level.
    /// </summary>
    public string? AlertLevel { get; set; }
}
