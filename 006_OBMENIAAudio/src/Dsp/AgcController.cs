using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Audio.Dsp;

/// <summary>Slow-path analysis window and slew limits for one AGC speed.</summary>
internal readonly record struct AgcSpeedProfile(int WindowMs, float RiseDbPerSec, float FallDbPerSec);

/// <summary>
/// The AGC policy: pure math, no BASS, no clock (the tick passes dtSeconds in). Loudness is in LUFS,
/// gain in dB. The slow path slews toward the target within the speed profile's limits; the fast
/// path only cuts, capped at a 12 dB/s fall rate. Gated readings hold the gain, and every result is
/// clamped to [−MaxCut, MaxBoost].
/// </summary>
internal static class AgcController
{
    /// <summary>Gate: below −45 LUFS is silence — integrating below it only inflates the running average.</summary>
    public const float GateLufs = -45f;
    /// <summary>Relative gate: measurements more than 20 dB under the tile target are gated out.</summary>
    public const float RelativeGateLu = 20f;
    /// <summary>Fast cut: the momentary (400 ms) reading being ≥6 dB above the target value.</summary>
    public const float FastCutThresholdLu = 6f;
    /// <summary>Cap on the fast-cut fall rate (dB/s).</summary>
    public const float FastFallDbPerSec = 12f;
    /// <summary>Momentary window length (ms) for the fast cut path.</summary>
    public const int MomentaryWindowMs = 400;
    /// <summary>
    /// Fixed cut floor; the boost ceiling comes from settings instead.
    /// </summary>
    public const float MaxCutDb = 12f;
    /// <summary>Max analysis window for the slow path (Very Slow).</summary>
    public const int MaxWindowMs = 3000;

    /// <summary>
    /// Any unrecognised speed gets the Slow profile, so a new enum value never throws here.
    /// </summary>
    public static AgcSpeedProfile Profile(AgcSpeed speed) => speed switch
    {
        AgcSpeed.Slow     => new(3000, 0.5f, 2f),
        AgcSpeed.Fast     => new(1000, 3f,  6f),
        _                 => new(3000, 1f,  3f),   // Normal, and the defensive default
    };

    /// <summary>
    /// One step of the per-player gain update. <paramref name="measuredLufs"/> is the slow path
    /// (speed-profile window); <paramref name="momentaryLufs"/> is the fixed 400 ms fast-cut path —
    /// cut only, with the 12 dB/s fall cap (never a fast boost).
    /// </summary>
    public static float Step(float currentGainDb, float measuredLufs, float momentaryLufs,
        float dtSeconds, AgcSettings settings, bool hold)
    {
        // Settings can ask for any boost, but the result is kept within 0 to 18 dB; a negative
        // value becomes 0, which allows no boost at all.
        var maxBoost = Math.Clamp(settings.MaxBoostDb, 0f, 18f);

        // Hold still clamps, so a gain stored outside the current limits is pulled back in even
        // while held.
        if (hold)
            return Math.Clamp(currentGainDb, -MaxCutDb, maxBoost);

        // Fast cut path: an overload reaching the player now (the condition includes the
        // persistent gain, so it is in output-equivalent dB) must not wait for the slow window.
        if (float.IsFinite(momentaryLufs) && momentaryLufs + currentGainDb > settings.TargetLufs + FastCutThresholdLu)
        {
            // The fast path reacts to the momentary reading, so it can only pull the gain down:
            // e.g. target −23, momentary −10 and gain 0 gives −13, clamped to −12.
            var target = Math.Clamp(settings.TargetLufs - momentaryLufs, -MaxCutDb, maxBoost);
            var maxFall = FastFallDbPerSec * dtSeconds;  // 12 dB/s cap
            // Math.Max keeps the drop to 12 dB/s; at a 0.25 s tick the gain falls at most 3 dB per
            // step.
            return Math.Clamp(Math.Max(target, currentGainDb - maxFall), -MaxCutDb, maxBoost);
        }

        // Below the absolute gate or more than 20 dB under the target: not program.
        if (float.IsNaN(measuredLufs) || measuredLufs < GateLufs ||
            measuredLufs < settings.TargetLufs - RelativeGateLu)
            return Math.Clamp(currentGainDb, -MaxCutDb, maxBoost);

        // The gain that would put the measured level on the target: −23 target at −30 measured
        // asks for +7 dB, capped by maxBoost.
        var targetDb = Math.Clamp(settings.TargetLufs - measuredLufs, -MaxCutDb, maxBoost);
        var profile = Profile(settings.Speed);
        var error = targetDb - currentGainDb;
        // Rise and fall use different rates; with Slow at a 0.25 s tick the gain rises at most
        // 0.25 dB or falls 0.75 dB per step.
        var maxStep = (error > 0 ? profile.RiseDbPerSec : profile.FallDbPerSec) * dtSeconds;
        return Math.Clamp(currentGainDb + Math.Clamp(error, -maxStep, maxStep), -MaxCutDb, maxBoost);
    }

    /// <summary>dB → linear amplitude.</summary>
    public static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);
}
