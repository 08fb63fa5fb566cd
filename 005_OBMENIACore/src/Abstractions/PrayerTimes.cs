/*
 * Holds one day's six computed prayer times and looks up a single time by Prayer value.
 */
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Computed prayer times for a single day.
/// </summary>
public sealed record PrayerTimes(
    DateTimeOffset Fajr,
    DateTimeOffset Sunrise,
    DateTimeOffset Dhuhr,
    DateTimeOffset Asr,
    DateTimeOffset Maghrib,
    DateTimeOffset Isha)
{
    /// <summary>
    /// Returns the matching time, and throws ArgumentOutOfRangeException for any value outside the
    /// six listed members, such as an undefined integer cast to Prayer.
    /// </summary>
    public DateTimeOffset For(Prayer prayer) => prayer switch
    {
        Prayer.Fajr => Fajr,
        Prayer.Sunrise => Sunrise,
        Prayer.Dhuhr => Dhuhr,
        Prayer.Asr => Asr,
        Prayer.Maghrib => Maghrib,
        Prayer.Isha => Isha,
        _ => throw new ArgumentOutOfRangeException(nameof(prayer))
    };
}
