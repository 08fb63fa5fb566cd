using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services;

/// <summary>
/// Read-only output-chain probes that fire <b>only</b> when a player's telemetry
/// reaches STUCK = NoSignal (no emulated bytes past the frozen-DMA deadline).
///
/// Answers the one question the STUCK log must produce on its own: <b>is each
/// output device of the player actually running</b>, or did its WASAPI sink die
/// while the PlayerActor kept feeding it (SessionId / channel / ring-queue /
/// render-thread liveness per device zone).
///
/// All probing is READ-ONLY (no Stop/Start is issued), so it can never itself
/// freeze a player.
/// </summary>
public sealed class StuckPlayerDiagnostics
{
    private readonly IAudioEngine _engine;
    private readonly IMatrixRouter _router;
    private readonly ILogger<StuckPlayerDiagnostics> _logger;

    public StuckPlayerDiagnostics(
        IAudioEngine engine,
        IMatrixRouter router,
        ILogger<StuckPlayerDiagnostics> logger)
    {
        _engine = engine;
        _router = router;
        _logger = logger;
    }

    /// <summary>The devices a player is routed to (any device with a zone in the
    /// player's routed-zone set). Pure function: no I/O.</summary>
    public static List<Device> DevicesFeeding(Player player, IReadOnlyList<Device> devices)
        => devices
            .Where(d => d.Zones.Any(z => player.RoutedZoneIds.Contains(z.Id)))
            .ToList();

    /// <summary>True when the player feeds at least one output device AND every
    /// output device it is routed to is no longer running (dead while fed = the
    /// proven STUCK = NoSignal silent-WASAPI-drain signature). Pure predicate so
    /// the production decision is unit-testable without a loaded device store.</summary>
    public static bool AllOutputsDown(
        Player player,
        IReadOnlyList<Device> devices,
        Func<Guid, bool> isRunning)
    {
        var anyOutput = false;
        foreach (var zoneId in player.RoutedZoneIds)
        {
            anyOutput = true;
            // The first device owning a zone with this id wins; a zone with no owning device, an
            // input device or any running device makes the whole answer false.
            var device = devices.FirstOrDefault(d => d.Zones.Any(z => z.Id == zoneId));
            if (device is null || isRunning(device.Id))
                return false;
        }
        // An empty routed-zone set never counts as all outputs down, so a player routed nowhere is
        // not reported as stuck.
        return anyOutput;
    }

    /// <summary>True when the player feeds at least one output device AND every
    /// output device it is routed to is no longer running (dead while fed = the
    /// proven STUCK = NoSignal silent-WASAPI-drain signature).</summary>
    public async Task<bool> AreAllOutputsDownAsync(Player player)
    {
        // Before the engine is initialized there is no device list to judge, so the answer is
        // false rather than a guess.
        if (!_engine.IsInitialized)
            return false;

        var devices = await _engine.GetDevicesAsync().ConfigureAwait(false);
        // Running state is read per device through the router, so the pure predicate above stays
        // testable with any lookup.
        return AllOutputsDown(player, devices, id => _router.IsDeviceOutputRunning(id));
    }

    /// <summary>
    /// Logs one grep-able STUCK_PROBE line per output device of the player.
    /// Observability never takes the player down: every failure is caught and
    /// logged.
    /// </summary>
    public async Task LogOutputStateAsync(Player player)
    {
        try
        {
            // Per-device probing exists only on the concrete MatrixRouter; with any other router
            // implementation nothing is logged.
            if (!_engine.IsInitialized || _router is not MatrixRouter matrixRouter)
                return;

            var devices = await _engine.GetDevicesAsync().ConfigureAwait(false);
            var outputDevices = DevicesFeeding(player, devices);
            // A player with no fed device still gets one line, so a STUCK event never leaves the
            // log without a probe entry.
            if (outputDevices.Count == 0)
            {
                _logger.LogWarning(
                    "[StreamHealth] [STUCK-PROBE] Player '{Player}' is routed to no device zone", player.Name);
                return;
            }

            // One warning per probe result, all prefixed identically so they can be grepped
            // together.
            foreach (var probe in matrixRouter.ProbeOutputDevices(outputDevices))
                _logger.LogWarning(
                    "[StreamHealth] [STUCK-PROBE] Player '{Player}': {Probe}",
                    player.Name, DeviceProbeLog.Format(probe));
        }
        catch (Exception ex)
        {
            // Swallowed on purpose: a failed probe must not propagate into the caller handling the
            // stuck player.
            _logger.LogWarning(ex,
                "[StreamHealth] [STUCK-PROBE] Probing outputs of player '{Player}' failed", player.Name);
        }
    }
}
