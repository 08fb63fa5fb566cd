using System.Text.Json.Serialization;

namespace OBMENIA.Core.Events;

/// <summary>
/// Published with current audio levels for all devices.
/// </summary>
public sealed record LevelUpdateEvent : DomainEvent
{
    /// <summary>
    /// EventType tracks the record name via nameof. The JSON names of the dictionaries are pinned
    /// by JsonPropertyName, so renaming the C# properties keeps the wire format; the three
    /// dictionaries default to empty, while Agc stays null and is then left out of the JSON
    /// entirely.
    /// </summary>
    public override string EventType => nameof(LevelUpdateEvent);

    /// <summary>
    /// Audio levels keyed by device ID.
    /// </summary>
    [JsonPropertyName("levels")]
    public IReadOnlyDictionary<string, AudioLevel> Levels { get; init; }
        = new Dictionary<string, AudioLevel>();

    /// <summary>
    /// Per-zone mixed output levels keyed by zone ID.
    /// </summary>
    [JsonPropertyName("zoneLevels")]
    public IReadOnlyDictionary<string, AudioLevel> ZoneLevels { get; init; }
        = new Dictionary<string, AudioLevel>();

    /// <summary>
    /// Positions keyed by ID.
    /// </summary>
    [JsonPropertyName("positions")]
    public IReadOnlyDictionary<string, double> Positions { get; init; }
        = new Dictionary<string, double>();

    /// <summary>
    /// Per-zone AGC reading keyed by zone ID. Omitted from JSON when null.
    /// </summary>
    [JsonPropertyName("agc")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, AgcReading>? Agc { get; init; }
}
