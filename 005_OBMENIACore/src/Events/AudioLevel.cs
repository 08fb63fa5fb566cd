/*
 * Holds RMS and peak levels for JSON; the optional R fields are left out of the output while null.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Core.Events;

/// <summary>
/// PeakHold defaults to 0 and is always written, unlike the nullable R fields.
/// </summary>
public record AudioLevel(
    [property: JsonPropertyName("rms")] float Rms,
    [property: JsonPropertyName("peak")] float Peak,
    [property: JsonPropertyName("peakHold")] float PeakHold = 0f,
    [property: JsonPropertyName("rmsR")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] float? RmsR = null,
    [property: JsonPropertyName("peakR")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] float? PeakR = null,
    [property: JsonPropertyName("peakHoldR")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] float? PeakHoldR = null
);
