/*
 * Computes the six daily prayer times for a date and place using only solar geometry. Calculate
 * looks up the method's angles and minute offsets, then refines each time three times. Each pass
 * feeds the previous estimate back in as a day fraction, so SunPosition is sampled near the moment
 * being solved. An optional high-latitude rule then limits twilight-based times to a share of the
 * night. The decimal local hours are finally turned into DateTimeOffset values.
 */
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services;

/// <summary>
/// Prayer time calculator following the PrayTimes algorithm.
/// Pure algorithmic — no network, no external data. Algorithm:
/// for each date, compute solar declination and equation of time,
/// derive the hour angle for each prayer's sun angle, then iterate 3 times
/// to converge fajr/sunrise/dhuhr/asr/maghrib/isha.
/// </summary>
public sealed class PrayTimesCalculator : IPrayerTimeCalculator
{
    /// <summary>
    /// Each pass uses the previous pass's hours as the day fraction at which the sun's position is
    /// evaluated, so three passes refine the initial guesses.
    /// </summary>
    private const int IterationCount = 3;

    /// <summary>
    /// A flag set to true means its paired value is minutes after the previous event; false means
    /// it is a sun depression angle in degrees. FajrAngle is always an angle.
    /// </summary>
    private readonly record struct MethodParameters(
        double FajrAngle,
        bool MaghribIsMinutes,
        double MaghribValue,
        bool IshaIsMinutes,
        double IshaValue);

    /// <summary>
    /// Compute prayer times for a calendar day at the given observer location.
    /// Returns timestamps in the supplied local timezone.
    /// </summary>
    public PrayerTimes Calculate(
        DateOnly localDate,
        double latitude,
        double longitude,
        TimeZoneInfo timeZone,
        PrayerCalculationMethod method,
        AsrMethod asr = AsrMethod.Standard,
        HighLatitudeRule highLat = HighLatitudeRule.None)
    {
        // Every prayer time of the day gets the UTC offset in force at local noon, so a
        // daylight-saving change within the date is not reflected per prayer.
        var localNoon = new DateTime(localDate.Year, localDate.Month, localDate.Day, 12, 0, 0, DateTimeKind.Unspecified);
        var offsetSpan = timeZone.GetUtcOffset(localNoon);
        var tzHours = offsetSpan.TotalHours;

        // JulianDate returns the Julian Date at 0h UT, e.g. 2000-01-01 gives 2451544.5.
        // Subtracting longitude/360 shifts it to local mean midnight: 90° east moves it back a
        // quarter day.
        var jdBase = JulianDate(localDate.Year, localDate.Month, localDate.Day) - longitude / 360.0;

        var p = MethodParams(method);
        // Hanafi measures Asr at shadow length equal to twice the object's height plus its noon
        // shadow; Standard uses once.
        var factor = asr == AsrMethod.Hanafi ? 2.0 : 1.0;

        // Rough hour guesses that seed the first pass; only their value divided by 24, used as a
        // day fraction, matters.
        double fajr = 5.0, sunrise = 6.0, dhuhr = 12.0, asrAngle = 13.0, sunset = 18.0, maghrib = 18.0, isha = 18.0;

        for (var i = 0; i < IterationCount; i++)
        {
            fajr = SunAngleTime(jdBase, latitude, longitude, tzHours, p.FajrAngle, fajr / 24.0, ccw: true);
            sunrise = SunAngleTime(jdBase, latitude, longitude, tzHours, RiseSetAngle(0.0), sunrise / 24.0, ccw: true);
            dhuhr = MidDay(jdBase, longitude, tzHours, dhuhr / 24.0);
            asrAngle = AsrTime(jdBase, latitude, longitude, tzHours, factor, asrAngle / 24.0);
            sunset = SunAngleTime(jdBase, latitude, longitude, tzHours, RiseSetAngle(0.0), sunset / 24.0, ccw: false);
            // Order inside the pass matters: minute-based Maghrib reads this pass's sunset, and
            // minute-based Isha reads this pass's Maghrib. For UmmAlQura, Maghrib equals sunset
            // and Isha is 90 minutes later.
            maghrib = p.MaghribIsMinutes ? sunset + p.MaghribValue / 60.0 : SunAngleTime(jdBase, latitude, longitude, tzHours, p.MaghribValue, maghrib / 24.0, ccw: false);
            isha = p.IshaIsMinutes ? maghrib + p.IshaValue / 60.0 : SunAngleTime(jdBase, latitude, longitude, tzHours, p.IshaValue, isha / 24.0, ccw: false);
        }

        if (highLat != HighLatitudeRule.None)
        {
            // Night length runs forward from sunset to sunrise. Example: sunset 18.5 and sunrise
            // 6.0 give (6 − 18.5) % 24 = −12.5, then +24 = 11.5 hours.
            var night = TimeDiff(sunset, sunrise);
            fajr = AdjustForHighLat(fajr, sunrise, p.FajrAngle, night, ccw: true, highLat);
            if (!p.MaghribIsMinutes)
                maghrib = AdjustForHighLat(maghrib, sunset, p.MaghribValue, night, ccw: false, highLat);
            if (!p.IshaIsMinutes)
                isha = AdjustForHighLat(isha, sunset, p.IshaValue, night, ccw: false, highLat);
        }

        return new PrayerTimes(
            Fajr: HoursToOffset(localDate, fajr, offsetSpan),
            Sunrise: HoursToOffset(localDate, sunrise, offsetSpan),
            Dhuhr: HoursToOffset(localDate, dhuhr, offsetSpan),
            Asr: HoursToOffset(localDate, asrAngle, offsetSpan),
            Maghrib: HoursToOffset(localDate, maghrib, offsetSpan),
            Isha: HoursToOffset(localDate, isha, offsetSpan));
    }

    // ── Algorithm core ──────────────────────────────────────────────

    private static double MidDay(double jdBase, double longitude, double tzHours, double timeFraction)
    {
        var (_, eqt) = SunPosition(jdBase + timeFraction);
        // Solar noon in local clock hours. Example: tzHours 3, longitude 45° east and equation of
        // time 0 give 12 + 3 − 3 = 12.0.
        return 12.0 + tzHours - longitude / 15.0 - eqt;
    }

    private static double SunAngleTime(double jdBase, double latitude, double longitude, double tzHours, double angle, double timeFraction, bool ccw)
    {
        var midDay = MidDay(jdBase, longitude, tzHours, timeFraction);
        var (decl, _) = SunPosition(jdBase + timeFraction);

        // Solves cos(H) = (−sin(angle) − sin(lat)·sin(decl)) / (cos(lat)·cos(decl)). A positive
        // angle puts the sun below the horizon; Asr passes a negative one, placing it above.
        var dtarg = -SinDeg(angle) - SinDeg(latitude) * SinDeg(decl);
        var dbot = CosDeg(latitude) * CosDeg(decl);
        var cosArg = dtarg / dbot;

        // Outside [−1, 1] the sun never reaches that angle that day, as in polar day or night; the
        // resulting NaN is what AdjustForHighLat and HoursToOffset check for.
        if (cosArg < -1 || cosArg > 1) return double.NaN;

        var hourAngle = ArcCosDeg(cosArg) / 15.0;
        // ccw subtracts the hour angle for morning events; otherwise it is added after noon.
        return midDay + (ccw ? -hourAngle : hourAngle);
    }

    private static double AsrTime(double jdBase, double latitude, double longitude, double tzHours, double shadowFactor, double timeFraction)
    {
        var (decl, _) = SunPosition(jdBase + timeFraction);
        // Arccot of (factor + tan|lat − decl|) gives the sun's altitude at the Asr shadow length;
        // the minus sign makes SunAngleTime read it as above the horizon.
        var angle = -ArcCotDeg(shadowFactor + TanDeg(Math.Abs(latitude - decl)));
        return SunAngleTime(jdBase, latitude, longitude, tzHours, angle, timeFraction, ccw: false);
    }

    /// <summary>
    /// Standard 0.833° refraction at sea level; the elevation is not applied.
    /// </summary>
    private static double RiseSetAngle(double elevationMeters)
    {
        // Standard civil refraction at sea level.
        return 0.833;
    }

    private static double TimeDiff(double from, double to)
    {
        // C# % keeps the sign of the dividend, so a negative remainder is lifted by 24 to give a
        // forward span in [0, 24).
        var d = ((to - from) % 24.0);
        return d < 0 ? d + 24.0 : d;
    }

    private static double AdjustForHighLat(double time, double baseTime, double angle, double night, bool ccw, HighLatitudeRule rule)
    {
        var portion = NightPortion(angle, night, rule);
        // For morning times the gap runs from the time to sunrise; for evening times from sunset
        // to the time.
        var diff = ccw ? TimeDiff(time, baseTime) : TimeDiff(baseTime, time);
        // A NaN time or a gap longer than the allowed share is replaced by a time exactly that
        // share away from sunrise or sunset.
        if (double.IsNaN(time) || diff > portion)
        {
            time = baseTime + (ccw ? -portion : portion);
        }
        return time;
    }

    /// <summary>
    /// AngleBased takes angle/60 of the night: an 18° angle over an 11.5-hour night allows 0.3 ×
    /// 11.5 = 3.45 hours. Unknown rules give 0, which pins the time to sunrise or sunset.
    /// </summary>
    private static double NightPortion(double angle, double night, HighLatitudeRule rule) => rule switch
    {
        HighLatitudeRule.MidNight => night / 2.0,
        HighLatitudeRule.OneSeventh => night / 7.0,
        HighLatitudeRule.AngleBased => angle / 60.0 * night,
        _ => 0.0,
    };

    private static DateTimeOffset HoursToOffset(DateOnly date, double hours, TimeSpan offset)
    {
        // A NaN that is still present comes out as 00:00 of the date.
        if (double.IsNaN(hours)) hours = 0;
        // The time is counted from 00:00 of the date, so −0.5 becomes 23:30 of the previous day
        // and 24.25 becomes 00:15 of the next day.
        var seconds = hours * 3600.0;
        var local = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(seconds);
        return new DateTimeOffset(local, offset);
    }

    // ── Math primitives ─────────────────────────────────────────────

    private static double JulianDate(int year, int month, int day)
    {
        // January and February count as months 13 and 14 of the previous year, so the leap day
        // falls at the end of the counted year.
        if (month <= 2) { year -= 1; month += 12; }
        var a = Math.Floor(year / 100.0);
        // b is the Gregorian correction for skipped century leap days.
        var b = 2 - a + Math.Floor(a / 4.0);
        return Math.Floor(365.25 * (year + 4716))
             + Math.Floor(30.6001 * (month + 1))
             + day + b - 1524.5;
    }

    private static (double Declination, double Equation) SunPosition(double jd)
    {
        // With the JulianDate example, d starts at −0.5 plus the longitude shift and day fraction.
        var d = jd - 2451545.0; // days since J2000.0

        // g is the sun's mean anomaly, q its mean longitude, l its ecliptic longitude and e the
        // obliquity of the ecliptic, all in degrees.
        var g = NormalizeDeg(357.529 + 0.98560028 * d);
        var q = NormalizeDeg(280.459 + 0.98564736 * d);
        var l = NormalizeDeg(q + 1.915 * SinDeg(g) + 0.020 * SinDeg(2 * g));
        var e = 23.439 - 0.00000036 * d;

        // Right ascension in hours; Atan2 returns −180..180°, that is −12..12 hours, so FixHour
        // brings it into [0, 24) before it is compared with q/15.
        var ra = ArcTan2Deg(CosDeg(e) * SinDeg(l), CosDeg(l)) / 15.0;
        var eqt = q / 15.0 - FixHour(ra);
        var decl = ArcSinDeg(SinDeg(e) * SinDeg(l));

        return (decl, eqt);
    }

    // ── Method parameters ───────────────────────────────────────────

    private static MethodParameters MethodParams(PrayerCalculationMethod method) => method switch
    {
        PrayerCalculationMethod.MWL          => new(18.0, true, 0.0, false, 17.0),
        PrayerCalculationMethod.ISNA               => new(15.0, true, 0.0, false, 15.0),
        PrayerCalculationMethod.Egyptian                      => new(19.5, true, 0.0, false, 17.5),
        PrayerCalculationMethod.Karachi                    => new(18.0, true, 0.0, false, 18.0),
        PrayerCalculationMethod.UmmAlQura                  => new(18.5, true, 0.0, true, 90.0),
        PrayerCalculationMethod.Dubai                      => new(18.2, true, 0.0, false, 18.2),
        PrayerCalculationMethod.Tehran                     => new(17.7, false, 4.5, false, 14.0),
        PrayerCalculationMethod.Jafari                     => new(16.0, false, 4.0, false, 14.0),
        _                                                   => new(18.0, true, 0.0, false, 17.0),
    };

    // ── Trig helpers (radians ↔ degrees) ───────────────────────────

    private static double NormalizeDeg(double d)
    {
        // Like TimeDiff, this lifts C#'s negative remainders: −10 becomes 350.
        var a = d % 360.0;
        return a < 0 ? a + 360.0 : a;
    }

    private static double FixHour(double h)
    {
        var a = h % 24.0;
        return a < 0 ? a + 24.0 : a;
    }

    private static double ToRad(double d) => d * Math.PI / 180.0;
    private static double ToDeg(double r) => r * 180.0 / Math.PI;

    private static double SinDeg(double d) => Math.Sin(ToRad(d));
    private static double CosDeg(double d) => Math.Cos(ToRad(d));
    private static double TanDeg(double d) => Math.Tan(ToRad(d));

    private static double ArcSinDeg(double x) => ToDeg(Math.Asin(x));
    private static double ArcCosDeg(double x) => ToDeg(Math.Acos(x));
    /// <summary>
    /// Used only with Asr's argument, which is at least 1, so 1/x stays finite.
    /// </summary>
    private static double ArcCotDeg(double x) => ToDeg(Math.Atan(1.0 / x));
    private static double ArcTan2Deg(double y, double x) => ToDeg(Math.Atan2(y, x));
}
