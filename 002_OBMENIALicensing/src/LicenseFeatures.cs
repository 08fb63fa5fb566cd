/*
 * Extension helpers that read the license manager's current status to tell whether a feature flag
 * is licensed and whether the status lets the product run.
 */
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Licensing;

public static class LicenseFeatures
{
    public static bool IsEnabled(this LicenseManager licenseManager, LicenseFeature feature)
    {
        var license = licenseManager.CurrentStatus?.License;
        if (license is null) return false;
        // Every bit of the flag must be set: with Features 6, flag 2 passes but flag 3 fails.
        return (license.Features & (int)feature) == (int)feature;
    }

    public static bool IsOperational(LicenseManager licenseManager)
        => IsOperational(licenseManager.CurrentStatus?.Status);

    public static bool IsOperational(LicenseStatus? status)
        => status is LicenseStatus.Trial or LicenseStatus.Valid or LicenseStatus.GracePeriod or LicenseStatus.SupportExpired;
}
