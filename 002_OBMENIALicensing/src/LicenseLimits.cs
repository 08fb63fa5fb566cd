/*
 * Turns the current license's zone and AirPlay caps into yes/no checks and user messages; each
 * check has an overload taking plain numbers, and the manager-based ones read CurrentStatus,
 * treating a missing status or license as cap 0.
 */
using OBMENIA.Licensing.Services;

namespace OBMENIA.Licensing;

public static class LicenseLimits
{
    /// <summary>
    /// Zero means no cap in both limit checks.
    /// </summary>
    public const int Unlimited = 0;

    public static int MaxZones(this LicenseManager licenseManager)
        => licenseManager.CurrentStatus?.License?.MaxZones ?? 0;

    public static bool CanCreateZone(LicenseManager licenseManager, int currentZoneCount)
        => IsWithinZoneLimit(MaxZones(licenseManager), currentZoneCount);

    /// <summary>
    /// Strict less-than: with maxZones 3, a count of 2 may add a zone, a count of 3 may not.
    /// </summary>
    public static bool IsWithinZoneLimit(int maxZones, int currentZoneCount)
        => maxZones == Unlimited || currentZoneCount < maxZones;

    public static string ZoneLimitMessage(LicenseManager licenseManager)
        => ZoneLimitMessage(MaxZones(licenseManager), licenseManager.CurrentStatus?.License?.LicenseTypeName);

    public static string ZoneLimitMessage(int maxZones, string? licenseTypeName)
    {
        if (maxZones == Unlimited)
            return "This license has no zone limit.";

        // Singular only for exactly 1, so messages read '1 zone' but '4 zones'.
        var zoneLabel = maxZones == 1 ? "zone" : "zones";
        return string.IsNullOrWhiteSpace(licenseTypeName)
            ? $"This license is limited to {maxZones} {zoneLabel}."
            : $"{licenseTypeName} licenses are limited to {maxZones} {zoneLabel}.";
    }

    // How many AirPlay inputs may run at once.
    public static int MaxAirPlayPlayers(this LicenseManager licenseManager)
        => licenseManager.CurrentStatus?.License?.MaxAirPlayPlayers ?? Unlimited;

    public static bool IsWithinAirPlayLimit(int maxAirPlayPlayers, int currentCount)
        => maxAirPlayPlayers == Unlimited || currentCount < maxAirPlayPlayers;

    public static string AirPlayLimitMessage(int maxAirPlayPlayers)
        => $"AirPlay input limit reached for your license ({maxAirPlayPlayers})";
}
