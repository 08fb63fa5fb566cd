using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Computes a location's five daily prayer times from its coordinates. The single place
/// the prayer clock's arithmetic lives, behind this one interface.
///
/// The prayer TIMES are computed on demand from the saved coordinates and the day's
/// date. Nothing here reads the network, so once <see cref="Calculate"/> is given the
/// coordinates it is a pure function of its arguments. Coordinate discovery happens
/// under Settings &gt; Prayer times, via the injected geocoder.
/// </summary>
public interface IPrayerTimeCalculator
{
    /// <summary>
    /// Prayer times for one local calendar date. The result is in LOCAL time of
    /// <paramref name="localDate"/>'s day for <paramref name="timeZone"/>, and
    /// <paramref name="localDate"/> is taken as already in that zone (a DateOnly
    /// carries no zone, so callers project the instant into the zone first). See
    /// <see cref="PrayerTimes"/> for the DST mapping.
    /// </summary>
    /// <param name="asr">The Asr-shadow convention — the caller passes the resolved
    /// method, exactly as with
    /// <paramref name="method"/>.</param>
    PrayerTimes Calculate(
        DateOnly localDate,
        double latitude,
        double longitude,
        TimeZoneInfo timeZone,
        PrayerCalculationMethod method,
        AsrMethod asr = AsrMethod.Standard,
        HighLatitudeRule highLat = HighLatitudeRule.None);
}
