using System.Text.Json;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Serialization;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Trigger config of an AirAlert task: which regions and alert types it watches, the transition
/// that fires it, how long a state must hold before it counts, and whether a state already present
/// when monitoring starts fires it.
/// </summary>
public sealed record AirAlertTriggerConfig(
    IReadOnlyList<string> RegionIds,
    IReadOnlyList<string> AlertTypes,
    AirAlertBecomes Becomes,
    int DebounceSeconds,
    bool FireOnStartup)
{
    public const int MaxDebounceSeconds = 3600;

    /// <summary>
    /// Parses and checks a stored or submitted config; on failure <paramref name="error"/> says why.
    /// </summary>
    public static bool TryParse(string? json, out AirAlertTriggerConfig? config, out string? error)
    {
        config = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "AirAlert trigger config is required.";
            return false;
        }

        AirAlertTriggerConfig? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize(json, ObmeniaJsonContext.Default.AirAlertTriggerConfig);
        }
        catch (JsonException ex)
        {
            error = $"AirAlert trigger config is not valid JSON: {ex.Message}";
            return false;
        }

        if (parsed is null)
        {
            error = "AirAlert trigger config is required.";
            return false;
        }

        var regions = (parsed.RegionIds ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Distinct(StringComparer.Ordinal).ToList();
        if (regions.Count == 0)
        {
            error = "AirAlert trigger config needs at least one region.";
            return false;
        }

        if (parsed.DebounceSeconds < 0 || parsed.DebounceSeconds > MaxDebounceSeconds)
        {
            error = $"debounceSeconds must be between 0 and {MaxDebounceSeconds}.";
            return false;
        }

        var types = (parsed.AlertTypes ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        config = parsed with { RegionIds = regions, AlertTypes = types };
        error = null;
        return true;
    }

    public string ToJson() => JsonSerializer.Serialize(this, ObmeniaJsonContext.Default.AirAlertTriggerConfig);
}
