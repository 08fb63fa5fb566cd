using OBMENIA.Core.Domain.Enums;
namespace OBMENIA.Audio.Engine;
/// <summary>
/// Maps native device notification codes to the platform-neutral <see cref="AudioDeviceAlertKind"/> vocabulary.
/// Codes without a mapping yield null.
/// </summary>
internal static class DeviceNotificationMapper
{
    /// <summary>
    /// Maps WASAPI notification codes; any code not listed returns null, so callers must treat null
    /// as "no alert" rather than an error.
    /// </summary>
    public static AudioDeviceAlertKind? FromWasapi(int notify) => notify switch
    {
        1   => AudioDeviceAlertKind.Unplugged,
        0   => AudioDeviceAlertKind.Disabled,
        256 => AudioDeviceAlertKind.CommunicationsAutoMukat,
        _   => null,
    };

    /// <summary>
    /// ASIO codes map separately from WASAPI because the same numbers mean different things on each
    /// backend (1 is Unplugged here, AsioReset there).
    /// </summary>
    public static AudioDeviceAlertKind? FromAsio(int notify) => notify switch
    {
        1 => AudioDeviceAlertKind.AsioReset,
        2 => AudioDeviceAlertKind.AsioControl,
        _ => null,
    };
}
/// <summary>
/// Per-(device, kind) throttle — a single unplug can raise the same alert several times
/// within a couple of seconds. Keyed by (deviceName, kind) so a genuine unplug is still reported.
/// Uniform windowMs for all kinds by default; optional per-kind windows.
/// </summary>
internal sealed class DeviceAlertThrottle
{
    private readonly long _windowMs;
    private readonly IReadOnlyDictionary<AudioDeviceAlertKind, long>? _kindWindows;
    private readonly Dictionary<(string, AudioDeviceAlertKind), long> _lastPublished = new();
    private readonly Lock _gate = new();

    public DeviceAlertThrottle(long windowMs, IReadOnlyDictionary<AudioDeviceAlertKind, long>? kindWindowsMs = null)
    {
        _windowMs = windowMs;
        _kindWindows = kindWindowsMs;
    }

    public bool ShouldPublish(string deviceName, AudioDeviceAlertKind kind, long nowMs)
    {
        // Upper-casing the device name makes the throttle case-insensitive, so "Speakers" and
        // "SPEAKERS" share one window.
        var key = (deviceName.ToUpperInvariant(), kind);
        using (_gate.EnterScope())
        {
            // A per-kind window overrides the uniform one only for kinds present in the
            // dictionary; other kinds fall back to _windowMs.
            var window = _kindWindows != null && _kindWindows.TryGetValue(kind, out var w) ? w : _windowMs;
            // Suppressed repeats do not refresh the timestamp, so the window runs from the last
            // published alert: with 2000 ms, alerts at 0, 1500 and 2100 publish at 0 and 2100.
            if (_lastPublished.TryGetValue(key, out var last) && nowMs - last < window)
                return false;
            _lastPublished[key] = nowMs;
            return true;
        }
    }
}
