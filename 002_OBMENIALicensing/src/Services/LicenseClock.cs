namespace OBMENIA.Licensing.Services;

/// <summary>
/// Detects a wound-back system clock, allowing a tolerance of 24 hours.
/// </summary>
public static class LicenseClock
{
    public static readonly TimeSpan Tolerance = TimeSpan.FromHours(24);

    /// <summary>
    /// A null lastSeenUtc skips the wound-back check and only tests the issue time.
    /// </summary>
    public static bool IsSuspect(DateTime nowUtc, DateTime? lastSeenUtc, DateTime issuedAtUtc)
    {
        // Suspect only if now is over 24h earlier. If last seen is Tuesday 10:00, Monday 11:00
        // (23h earlier) passes.
        if (lastSeenUtc is DateTime lastSeen && nowUtc < lastSeen - Tolerance)
            return true;

        // A license issued by an unmanipulated clock can't be in the future.
        return nowUtc < issuedAtUtc - Tolerance;
    }
}
