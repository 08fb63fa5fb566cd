/*
 * AgcDto and SetAgcRequest mirror the eight AgcSettings values one to one as JSON shapes. From
 * copies a settings object into the response shape, and each ToSettings copies the values back
 * unchanged. Most properties start at AgcSettings.Default, so JSON that omits them yields those
 * defaults, and Speed travels as its enum member name.
 */
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Api.Contracts;

/// <summary>Wire shape for the AGC band settings. <see cref="Speed"/> travels
/// as a string so the API is legible without consulting an enum table.</summary>
public sealed record AgcDto
{
    public bool Enabled { get; init; }
    /// <summary>
    /// Property initializers survive deserialization when a field is absent, so omitted values fall
    /// back to AgcSettings.Default; Enabled has no such initializer and stays false.
    /// </summary>
    public float TargetLufs { get; init; } = AgcSettings.Default.TargetLufs;
    public float MaxBoostDb { get; init; } = AgcSettings.Default.MaxBoostDb;
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<AgcSpeed>))]
    public AgcSpeed Speed { get; init; } = AgcSettings.Default.Speed;
    public bool HoldDuringJingles { get; init; } = AgcSettings.Default.HoldDuringJingles;
    public bool LimiterEnabled { get; init; } = AgcSettings.Default.LimiterEnabled;
    public float LimiterCeilingDb { get; init; } = AgcSettings.Default.LimiterCeilingDb;
    public float LimiterReleaseMs { get; init; } = AgcSettings.Default.LimiterReleaseMs;

    /// <summary>
    /// A field added to AgcSettings must also be copied here and in both ToSettings methods, or it
    /// is dropped on the round trip.
    /// </summary>
    public static AgcDto From(AgcSettings s) => new()
    {
        Enabled = s.Enabled,
        TargetLufs = s.TargetLufs,
        MaxBoostDb = s.MaxBoostDb,
        Speed = s.Speed,
        HoldDuringJingles = s.HoldDuringJingles,
        LimiterEnabled = s.LimiterEnabled,
        LimiterCeilingDb = s.LimiterCeilingDb,
        LimiterReleaseMs = s.LimiterReleaseMs,
    };

    public AgcSettings ToSettings() => new()
    {
        Enabled = Enabled,
        TargetLufs = TargetLufs,
        MaxBoostDb = MaxBoostDb,
        Speed = Speed,
        HoldDuringJingles = HoldDuringJingles,
        LimiterEnabled = LimiterEnabled,
        LimiterCeilingDb = LimiterCeilingDb,
        LimiterReleaseMs = LimiterReleaseMs,
    };
}

public sealed record SetAgcRequest
{
    /// <summary>
    /// Unlike the other properties, Enabled takes no default from AgcSettings, so a request that
    /// omits it yields false.
    /// </summary>
    public bool Enabled { get; set; }
    public float TargetLufs { get; set; } = AgcSettings.Default.TargetLufs;
    public float MaxBoostDb { get; set; } = AgcSettings.Default.MaxBoostDb;
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<AgcSpeed>))]
    public AgcSpeed Speed { get; set; } = AgcSettings.Default.Speed;
    public bool HoldDuringJingles { get; set; } = AgcSettings.Default.HoldDuringJingles;
    public bool LimiterEnabled { get; set; } = AgcSettings.Default.LimiterEnabled;
    public float LimiterCeilingDb { get; set; } = AgcSettings.Default.LimiterCeilingDb;
    public float LimiterReleaseMs { get; set; } = AgcSettings.Default.LimiterReleaseMs;

    /// <summary>
    /// Values pass through without range checks.
    /// </summary>
    public AgcSettings ToSettings() => new()
    {
        Enabled = Enabled,
        TargetLufs = TargetLufs,
        MaxBoostDb = MaxBoostDb,
        Speed = Speed,
        HoldDuringJingles = HoldDuringJingles,
        LimiterEnabled = LimiterEnabled,
        LimiterCeilingDb = LimiterCeilingDb,
        LimiterReleaseMs = LimiterReleaseMs,
    };
}
