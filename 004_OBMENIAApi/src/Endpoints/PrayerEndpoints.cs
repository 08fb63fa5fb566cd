/*
 * Exposes two GET routes under /api/prayer that compute daily prayer times at the venue
 * coordinates stored in AppSettings. Each handler checks authentication first and then picks a
 * date: either the current date in the resolved time zone or one parsed from the route. It passes
 * that date to a shared step that checks the coordinates, calls the injected calculator and maps
 * the result into a response. Missing coordinates or an unparseable date give a 400 result rather
 * than an exception.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Computes prayer times using the venue location from AppSettings.
/// </summary>
public static class PrayerEndpoints
{
    public static void MapPrayerEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/prayer").WithTags("Prayer");

        group.MapGet("today",
                (AuthContext authContext, AppSettings settings, IPrayerTimeCalculator calculator) =>
                    GetToday(authContext, settings, calculator))
            .WithName("GetTodayPrayerTimes")
            .WithSummary("Compute prayer times for today at the configured venue location")
            .Produces<PrayerTimesResponse>()
            .Produces(StatusCodes.Status400BadRequest);

        // Routing prefers literal segments over parameters, so /api/prayer/today reaches the
        // handler above and never this one with date "today".
        group.MapGet("{date}",
                (string date, AuthContext authContext, AppSettings settings, IPrayerTimeCalculator calculator) =>
                    GetForDate(date, authContext, settings, calculator))
            .WithName("GetPrayerTimesForDate")
            .WithSummary("Compute prayer times for a specific date (YYYY-MM-DD) at the configured venue location")
            .Produces<PrayerTimesResponse>()
            .Produces(StatusCodes.Status400BadRequest);
    }

    private static Results<Ok<PrayerTimesResponse>, BadRequest<string>, UnauthorizedHttpResult> GetToday(
        AuthContext authContext,
        AppSettings settings,
        IPrayerTimeCalculator calculator)
    {
        // When RequireAuth returns true, the request ends with 401 before the time zone or
        // settings are read.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        var tz = ResolveTimeZone(settings);
        // The current UTC instant is shifted into the zone before taking its date. For example,
        // 23:30 UTC in a UTC+2 zone is 01:30 local time, so the next calendar day is used.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz).Date);
        return Compute(today, settings, calculator, tz);
    }

    private static Results<Ok<PrayerTimesResponse>, BadRequest<string>, UnauthorizedHttpResult> GetForDate(
        string date,
        AuthContext authContext,
        AppSettings settings,
        IPrayerTimeCalculator calculator)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        // Input that fails to parse returns 400 with the raw route value in the message.
        if (!DateOnly.TryParse(date, out var parsed))
            return TypedResults.BadRequest($"Invalid date '{date}'. Expected YYYY-MM-DD.");

        var tz = ResolveTimeZone(settings);
        return Compute(parsed, settings, calculator, tz);
    }

    private static Results<Ok<PrayerTimesResponse>, BadRequest<string>, UnauthorizedHttpResult> Compute(
        DateOnly date,
        AppSettings settings,
        IPrayerTimeCalculator calculator,
        TimeZoneInfo tz)
    {
        // Both coordinates must be non-null. If either one is missing, the calculator is not
        // called.
        if (settings.VenueLatitude is not double lat || settings.VenueLongitude is not double lon)
            return TypedResults.BadRequest(
                "Venue location is not configured. Set VenueLatitude and VenueLongitude in Settings.");

        var times = calculator.Calculate(
            date, lat, lon, tz,
            settings.PrayerMethod,
            settings.AsrMethod,
            settings.HighLatitudeRule);

        // Date is always written as yyyy-MM-dd whatever form was parsed. The method, Asr method,
        // coordinates and zone id are echoed back so clients can tell what the times were computed
        // with.
        return TypedResults.Ok(new PrayerTimesResponse
        {
            Date = date.ToString("yyyy-MM-dd"),
            Fajr = times.Fajr,
            Sunrise = times.Sunrise,
            Dhuhr = times.Dhuhr,
            Asr = times.Asr,
            Maghrib = times.Maghrib,
            Isha = times.Isha,
            Method = settings.PrayerMethod.ToString(),
            AsrMethod = settings.AsrMethod.ToString(),
            Latitude = lat,
            Longitude = lon,
            TimeZoneId = tz.Id
        });
    }

    private static TimeZoneInfo ResolveTimeZone(AppSettings settings)
    {
        // Returns server-local timezone
        return TimeZoneInfo.Local;
    }
}
