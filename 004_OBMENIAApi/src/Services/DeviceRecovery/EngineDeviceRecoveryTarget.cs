/*
 * Recovers WASAPI and ASIO output devices by coordinating the audio engine, matrix router, zone
 * manager and player manager. FindAsync turns a device name and type into a RecoverableDevice id,
 * and RecoverAsync later looks that id up again and branches on the device type. WASAPI recovery
 * rebuilds the device in the router, confirms its output runs, then reapplies zone audio and the
 * output of players routed into its zones. ASIO recovery reopens the driver while the device's
 * ASIO inputs are held, then reapplies zone audio.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Api.Services.DeviceRecovery;

/// <summary>
/// The playback-backed recovery target. WASAPI devices are rebuilt through
/// the router; ASIO drivers are reopened while the ASIO inputs are held.
/// </summary>
internal sealed class EngineDeviceRecoveryTarget : IDeviceRecoveryTarget
{
    private IAudioEngine Engine { get; }
    private IMatrixRouter Router { get; }
    private IZoneManager ZoneManager { get; }
    private IPlayerManager PlayerManager { get; }

    public EngineDeviceRecoveryTarget(
        IAudioEngine engine,
        IMatrixRouter router,
        IZoneManager zoneManager,
        IPlayerManager playerManager)
    {
        Engine = engine;
        Router = router;
        ZoneManager = zoneManager;
        PlayerManager = playerManager;
    }

    public async Task<RecoverableDevice?> FindAsync(
        string deviceName, DeviceType deviceType, CancellationToken ct)
    {
        // Other device types are not handled here and yield null rather than an error.
        if (deviceType is not (DeviceType.Wasapi or DeviceType.Asio))
        {
            return null;
        }

        // The device list is not queried until the engine is initialized.
        if (!Engine.IsInitialized)
        {
            return null;
        }

        IReadOnlyList<Device> devices = await Engine.GetDevicesAsync(ct).ConfigureAwait(false);
        // The name must match exactly, with case. A WASAPI device qualifies only if it has at
        // least one zone, while an ASIO device may have none.
        Device? device = devices.FirstOrDefault(d =>
            d.DeviceType == deviceType
            && string.Equals(d.Name, deviceName, StringComparison.Ordinal)
            && (deviceType == DeviceType.Asio || d.Zones.Count > 0));

        return device is null ? null : new RecoverableDevice(device.Id, device.Name, device.DeviceType);
    }

    public bool IsEndpointEnabled(Guid deviceId) => Engine.IsOutputEndpointEnabled(deviceId);

    public async Task<RecoverOutcome> RecoverAsync(Guid deviceId, CancellationToken ct)
    {
        // The device list is read again, so a device that disappeared after FindAsync gives
        // Failed.
        IReadOnlyList<Device> devices = await Engine.GetDevicesAsync(ct).ConfigureAwait(false);
        Device? device = devices.FirstOrDefault(d => d.Id == deviceId);
        if (device is null)
        {
            return RecoverOutcome.Failed;
        }

        return device.DeviceType == DeviceType.Asio
            ? await RecoverAsioAsync(device, ct).ConfigureAwait(false)
            : await RecoverWasapiAsync(device, ct).ConfigureAwait(false);
    }

    private async Task<RecoverOutcome> RecoverWasapiAsync(Device device, CancellationToken ct)
    {
        // Run the rebuild on the thread pool, off any SynchronizationContext.
        await Task.Run(() => Router.RebuildDeviceAsync(device.Id, ct), ct).ConfigureAwait(false);

        // Completing the rebuild does not prove the output is running, so zones and players are
        // reapplied only after this check.
        if (!Router.IsDeviceOutputRunning(device.Id))
        {
            return RecoverOutcome.Failed;
        }

        // The zone ids go into a set so the player filter below can test membership quickly.
        HashSet<Guid> zoneIds = device.Zones.Select(z => z.Id).ToHashSet();

        foreach (Guid zoneId in zoneIds)
        {
            await ZoneManager.ReapplyZoneAudioAsync(zoneId, ct).ConfigureAwait(false);
        }

        // Players with a route into this device get their output reapplied.
        IReadOnlyList<Player> players = await PlayerManager.GetAllAsync(ct).ConfigureAwait(false);
        // A player qualifies if any one of its routed zones belongs to this device.
        foreach (Player player in players.Where(p => p.RoutedZoneIds.Any(zoneIds.Contains)))
        {
            await PlayerManager.ReapplyPlayerOutputAsync(player.Id, ct).ConfigureAwait(false);
        }

        return RecoverOutcome.Recovered;
    }

    private async Task<RecoverOutcome> RecoverAsioAsync(Device device, CancellationToken ct)
    {
        // The zone outputs are read before the reopen and handed to ReopenAsioDriver.
        IReadOnlyList<AsioZoneOutput> outputs = Router.GetAsioZoneOutputs(device.Id);

        AsioReopenResult result = await Task.Run(
            () => PlayerManager.RunWithAsioInputsHeld(device.NativeId, active =>
                Engine.ReopenAsioDriver(device.Id, outputs, active)), ct).ConfigureAwait(false);

        if (result == AsioReopenResult.Failure)
        {
            return RecoverOutcome.Failed;
        }

        foreach (Zone zone in device.Zones)
        {
            await ZoneManager.ReapplyZoneAudioAsync(zone.Id, ct).ConfigureAwait(false);
        }

        // Success or UnsafeRolledBack both leave a usable driver state.
        return RecoverOutcome.Recovered;
    }
}
