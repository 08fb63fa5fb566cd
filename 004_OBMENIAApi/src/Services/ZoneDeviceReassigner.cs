using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services;

/// <summary>A device zones point at (by its key, the device name) that is not present.</summary>
public sealed record OfflineDeviceGroup(string DeviceKey, IReadOnlyList<OfflineZone> Zones, Device? Suggested);

public sealed record OfflineZone(Guid Id, string Name, int ChannelIndex, bool IsStereo);

public sealed record SkippedZone(string Name, string Reason);

public sealed record ReassignResult(IReadOnlyList<string> Moved, IReadOnlyList<SkippedZone> Skipped);

/// <summary>
/// Finds zones whose device is missing and re-points them at a present device. Zone identity,
/// channel and settings stay; only the device key changes, through the zone manager's own update
/// (which re-checks the channel range and overlaps), so a zone that does not fit is skipped with the
/// reason the zone manager gives.
/// </summary>
public sealed class ZoneDeviceReassigner(IZoneManager zoneManager, IAudioEngine audioEngine)
{
    private int _startupConsumed;

    /// <summary>Device zones grouped by missing device, each with a replacement suggestion.</summary>
    public async Task<IReadOnlyList<OfflineDeviceGroup>> GetOfflineDevicesAsync()
    {
        var present = await audioEngine.GetDevicesAsync();
        var presentNames = present.Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
        var definitions = await zoneManager.GetDefinitionsAsync();

        return definitions
            .Where(z => z.Kind == ZoneKind.Device && !string.IsNullOrEmpty(z.DeviceKey) && !presentNames.Contains(z.DeviceKey))
            .GroupBy(z => z.DeviceKey, StringComparer.Ordinal)
            .Select(g => new OfflineDeviceGroup(
                g.Key,
                g.Select(z => new OfflineZone(z.Id, z.Name, z.ChannelIndex, z.IsStereo)).ToList(),
                DeviceReplacementSuggester.Suggest(g.Key, present)))
            .ToList();
    }

    /// <summary>The offline list for the first caller after start; every later call gets an empty list.</summary>
    public Task<IReadOnlyList<OfflineDeviceGroup>> ConsumeStartupOfflineDevicesAsync() =>
        Interlocked.Exchange(ref _startupConsumed, 1) == 0
            ? GetOfflineDevicesAsync()
            : Task.FromResult<IReadOnlyList<OfflineDeviceGroup>>([]);

    /// <summary>
    /// Moves every device zone on <paramref name="fromDeviceKey"/> to the present device
    /// <paramref name="toDeviceId"/>. Throws <see cref="InvalidOperationException"/> when the target is
    /// unknown or the source has no zones.
    /// </summary>
    public async Task<ReassignResult> ReassignAsync(string fromDeviceKey, Guid toDeviceId)
    {
        var target = (await audioEngine.GetDevicesAsync()).FirstOrDefault(d => d.Id == toDeviceId)
            ?? throw new InvalidOperationException($"Device {toDeviceId} is not present.");
        if (string.Equals(target.Name, fromDeviceKey, StringComparison.Ordinal))
            throw new InvalidOperationException($"Zones are already on '{target.Name}'.");

        var zones = (await zoneManager.GetDefinitionsAsync())
            .Where(z => z.Kind == ZoneKind.Device && string.Equals(z.DeviceKey, fromDeviceKey, StringComparison.Ordinal))
            .ToList();
        if (zones.Count == 0)
            throw new InvalidOperationException($"No zones use device '{fromDeviceKey}'.");

        var moved = new List<string>();
        var skipped = new List<SkippedZone>();
        foreach (var zone in zones)
        {
            try
            {
                await zoneManager.UpdateAsync(Repointed(zone, target.Name));
                moved.Add(zone.Name);
            }
            catch (InvalidOperationException ex)
            {
                skipped.Add(new SkippedZone(zone.Name, ex.Message));
            }
        }
        return new ReassignResult(moved, skipped);
    }

    private static ZoneDefinition Repointed(ZoneDefinition z, string deviceKey) => new(z.Id, z.Name, deviceKey, z.ChannelIndex, z.IsStereo)
    {
        Volume = z.Volume,
        IsMuted = z.IsMuted,
        Equalizer = z.Equalizer,
        Compressor = z.Compressor,
        IsFavorite = z.IsFavorite,
        Kind = z.Kind,
        StreamSettings = z.StreamSettings,
    };
}
