/*
 * Carries a gain in decibels and an optional LUFS reading.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Core.Events;

public sealed record AgcReading(
    [property: JsonPropertyName("gainDb")] float GainDb, 
    [property: JsonPropertyName("lufs")] float? Lufs
);
