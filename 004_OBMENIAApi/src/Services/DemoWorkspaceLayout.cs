using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services;

/// <summary>
/// Outcome of planning one auto-discovery pass: the zones to create, plus how many real output
/// channels were left unmapped because the available zone slots ran out.
/// </summary>
public sealed record DemoZonePlan(IReadOnlyList<ZoneDefinition> Zones, int SkippedByLimit);

/// <summary>
/// Plans the demo/seed workspace zones from whatever outputs are actually present, deliberately
/// pure (no I/O) so the hardware-to-zone mapping rules can be verified without real devices.
/// </summary>
public static class DemoWorkspaceLayout
{
    /// <summary>
    /// Maps every output channel into a zone, up to <paramref name="availableZoneSlots"/>.
    /// The default output is planned first so it claims the first slots.
    /// </summary>
    public static DemoZonePlan Plan(IReadOnlyList<Device> devices, int availableZoneSlots)
    {
        // OrderBy is stable, so devices with equal default status keep their input order; the
        // default output lands first and claims the lowest slots.
        var defaultsFirst = devices.OrderBy(d => d.IsDefault ? 0 : 1);
        var zones = new List<ZoneDefinition>();
        var skippedByLimit = 0;

        foreach (var device in defaultsFirst)
        {
            // A device with zero channels contributes no zones and is never counted as skipped.
            for (var ch = 0; ch < device.ChannelCount; ch++)
            {
                // Once every slot is used, the remaining channels are counted rather than dropped
                // silently, so the plan can report how many went unmapped.
                if (zones.Count >= availableZoneSlots)
                {
                    skippedByLimit++;
                    continue;
                }

                zones.Add(new ZoneDefinition(
                    Guid.NewGuid(),
                    ZoneName(device, ch),
                    device.Name,
                    ch,
                    false));
            }
        }

        return new DemoZonePlan(zones, skippedByLimit);
    }

    /// <summary>
    /// Stereo devices get L/R suffixes; any other count uses 1-based numbering, so channel 0 of a
    /// 4-channel device becomes "ch1".
    /// </summary>
    private static string ZoneName(Device device, int channel) =>
        device.ChannelCount == 2
            ? $"{device.Name} {(channel == 0 ? "L" : "R")}"
            : $"{device.Name} ch{channel + 1}";
}

/// <summary>
/// One readable diagnostic line per probed native BASS output device, kept separate so the
/// exact wording can be verified directly.
/// </summary>
public static class DeviceProbeLog
{
    public static string Format(MatrixRouter.OutputDeviceProbe p)
    {
        return p.DeviceType switch
        {
            DeviceType.Wasapi =>
                $"WASAPI '{p.DeviceName}' (id={p.NativeDeviceId}) started={p.WasapiIsStarted} enabled={p.WasapiIsEnabled} " +
                $"init={p.WasapiIsInitialized} default={p.WasapiIsDefault} mix={p.WasapiMixFreq}Hz/{p.WasapiMixChans}ch " +
                $"bufLen={p.WasapiBufferLength} callbackAge={p.WasapiCallbackAgeMs}ms err={p.BassLastErrorCode} probeErr={p.ProbeError ?? "-"}",
            DeviceType.Asio =>
                $"ASIO '{p.DeviceName}' (id={p.NativeDeviceId}) infoOk={p.AsioInfoOk} in={p.AsioInputChannelCount} " +
                $"out={p.AsioOutputChannelCount} bufGran={p.AsioBufferGranularity} " +
                $"buf[{p.AsioMinBufferLength}-{p.AsioMaxBufferLength}/pref={p.AsioPreferredBufferLength}] rate={p.AsioRate}Hz " +
                $"cpu={p.AsioCpuPercent}% activeOut=[{(p.AsioActiveOutputChannels == null ? "?" : string.Join(',', p.AsioActiveOutputChannels))}] " +
                $"err={p.BassLastErrorCode} probeErr={p.ProbeError ?? "-"}",
            _ =>
                $"{p.DeviceType} '{p.DeviceName}' (id={p.NativeDeviceId})"
        };
    }
}

/// <summary>
/// Pure rename-correlation logic for retry outcomes — split out so the matching rules are
/// unit-testable without the router or the retry queue.
/// </summary>
public static partial class DeviceReplacementSuggester
{
    /// <summary>
    /// Matches an instance number such as "(3- " so that only the number is dropped and the
    /// parenthesis kept.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\((\d+)- ")]
    private static partial System.Text.RegularExpressions.Regex InstancePrefix();

    [System.Text.RegularExpressions.GeneratedRegex(@"^\d+ - ")]
    private static partial System.Text.RegularExpressions.Regex MonitorPrefix();

    /// <summary>
    /// Strips the two numeric discriminators that can change while a device's identity doesn't:
    /// the first <c>N- </c> instance number after an opening parenthesis, and a leading
    /// <c>N - </c> index. The result is the base name used for matching.
    /// </summary>
    public static string Normalize(string deviceName) =>
        MonitorPrefix().Replace(InstancePrefix().Replace(deviceName, "(", count: 1), "", count: 1);

    /// <summary>
    /// The single present device with channels, other than the missing one itself, that
    /// normalizes to the same base name as the missing device — or <c>null</c> when there are
    /// zero or several matches. A multi-match is deliberately not surfaced as a guess.
    /// </summary>
    public static Device? Suggest(string missingDeviceKey, IReadOnlyList<Device> presentDevices)
    {
        var target = Normalize(missingDeviceKey);
        var matches = presentDevices
            .Where(d => d.ChannelCount > 0
                        && !string.Equals(d.Name, missingDeviceKey, StringComparison.Ordinal)
                        && string.Equals(Normalize(d.Name), target, StringComparison.Ordinal))
            .Take(2)
            .ToList();
        // Zero or several matches both yield null, so a suggestion is made only when exactly one
        // candidate fits.
        return matches.Count == 1 ? matches[0] : null;
    }
}
