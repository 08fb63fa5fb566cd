using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Api.Contracts;

/// <summary>Validates a <see cref="SetAgcRequest"/> against the legal ranges
/// of the AGC settings.</summary>
public static class AgcRequestValidator
{
    /// <summary>Returns null when valid, otherwise a human-readable reason.</summary>
    public static string? Validate(SetAgcRequest r)
    {
        // The bounds are inclusive at both ends, and the first failing check alone is reported.
        // NaN fails every range test, so it is rejected.
        if (r.TargetLufs is not (>= -24f and <= -10f))
            return $"targetLufs must be between {-24f} and {-10f}.";

        if (r.MaxBoostDb is not (>= 0f and <= 18f))
            return $"maxBoostDb must be between 0 and {18f}.";

        if (r.LimiterCeilingDb is not (>= -6f and <= 0f))
            return $"limiterCeilingDb must be between {-6f} and 0.";

        if (r.LimiterReleaseMs is not (>= 20f and <= 500f))
            return $"limiterReleaseMs must be between {20f} and {500f}.";

        // Catches numeric values that name no AgcSpeed member.
        if (!Enum.IsDefined(r.Speed))
            return "speed must be Slow, Normal or Fast.";

        // Null means valid.
        return null;
    }
}
