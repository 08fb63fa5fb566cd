using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Host lifecycle for Stream-type zones: a BASS_NET_PLAYLIST source per zone whose playback state
/// is driven identically to zone transport — armed against handoff while another track is
/// current, playing or paused in place when standalone, stalled out and reconnected by the
/// stalled watchdog rather than crash-quiesced, muted on drop by the dropout dropper, restored
/// by the reconnect procedure's fade-in.
///
/// In the current architecture a Stream zone enters the topology exactly like an AirPlay zone
/// - its attachment appears and disappears with the transport/gate/outage/licence cycle
/// (SyncAsync applies the eligibility rule), never per device chain build, which is why the
/// rule is shared rather than duplicated. One real singularity remains: while a crossfade arms
/// a Stream zone's source, its own gate stays closed and the mixer is masked silent - a Stream
/// zone cannot be a crossfade SOURCE yet; the inbound edges (a player crossfading ONTO it,
/// and later into it) are covered by the mask rule + arm contract. Also: Output.&lt;Device Name&gt;
/// on an ASIO device plays the device's playlist only when no zone holds a Playing Stream zone
/// on that device AND Chart Mode is off; Chart Mode leaves the zone manager the device's sole
/// driver of its port, which is what keeps the position stamps out of the unscoped error
/// counter and future confusion out of the operator — see StreamZoneManager's class comment.
/// </summary>
public interface IStreamZoneHost
{
    /// <summary>
    /// Entry action: bring the attached set in line with eligibility — attach the missing,
    /// detach the removed (runtime role is implicit in which path each wrapper serves). The
    /// rule is the shared one in StreamZoneManager. Re-entrant calls do
    /// nothing. Also runs once per start after the startup device-lock wait: zone-state changes
    /// that land in the window before Start ran hit a pre-Start re-entrant no-op, and the scope
    /// holds a CancellationToken registration onto this call, so holding one open across the
    /// wait emits OperationCanceledException into a router prune's mid-teardown gate.
    /// </summary>
    Task SyncAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Current Stream-zone set, read from the live zone list (always consistent with what the
    /// host sees, not a cache). Empty before the zone list is loaded.
    /// </summary>
    IReadOnlyList<Zone> GetZones();

    /// <summary>
    /// One Stream zone by id (from the live zone list, like GetZones). The single live
    /// lookup serving the application/CLI surfaces. Null when the zone is unknown or
    /// no longer set to Stream.
    /// </summary>
    Zone? GetZone(Guid id);

    /// <summary>
    /// Registers the coordinator callback and awaits startup initialization. This is not a
    /// detached bootstrap: the host tracks its StartupTask and completes only after
    /// SyncAsync brings the initially eligible stream zones to Ready, fail-open,
    /// and SyncAsync reaps the attachment again if the composition has lost eligibility in
    /// the meantime. Internet-down at startup is the outage seed: every waiter gate carries
    /// the error holding it, and the watchdog opens them when the link returns. The serving
    /// gate opens at the top of the host's own startup — after StartupTask,
    /// which every local-serving ingress awaits first — so the internet-down arm never opens
    /// it, and a restart raises it again the same way.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reaps every zone attachment, marks the host stopped, and idles the stalled watchdog
    /// until restarted. Harness-only: nothing real stops the host in process. An in-flight
    /// sync completes its arrival; an in-flight startup initialization is cancelled through
    /// the shutdown-registered token.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Arms or lifts the per-attachment pacing observer's NetworkOutage liveness: on entry
    /// (the external license watcher catches IsValid() switching false — the same shape as
    /// its internet gate; determined by network-free filesystem checks, so it holds during
    /// internet outages too) every attached wrapper's color goes black-red once uptime
    /// exceeds the false-alarm window, and the window clock re-arms on each entry. Silence
    /// is the whole signal — the near-silent broken-source buffer guard coexists, leaving
    /// the bar BLACK-RED, which it must: the hold-blind property alarm defers to the buffer
    /// guard's fill pin, and the outage stroke is what carries this entry's color on that
    /// held read. On lifting, Playing wrappers return to green and Warning-parked to
    /// yellow-black. Fires only on transitions — the idle watcher stays silent otherwise,
    /// so a pacing alert in the app log says a pacing alert, never generic error noise.
    /// Same reasoning the false-alarm grace uses for the NORMAL guard: the
    /// buffer is cold at start by arithmetic until the source fetches, and BASS_ASIO_CheckOutput
    /// is property-change-only, never a periodic poll. ConfigureLicenseCheck's checker signals
    /// exactly on that transition. A restored host's startup-failure-only re-init never
    /// paints the stroke — it skips the grace pending marker for restored instances, so only
    /// a genuine live failure leaves the bar red. Ordering is the liveness lesson: the
    /// external watcher's arrival must latch through to clear-on-restore whether arrival precedes this call or
    /// follows it — a gate closing in the pre-restore window loses its watcher if the arrival
    /// handler sees nobody latched, which is the rule for every caller of this method.
    /// </summary>
    void SetLicenseCheck(Func<bool> isLicensed);

    /// <summary>
    /// The host's post-mutation rebuild callback. Held strongly for the call's lifetime only.
    /// Fires from the exact two points the legacy bug's fix used: once per detach, the moment
    /// the probe is off the mixer's record clock (so the route rebuild's driver-layer device
    /// pointer disposal never lands while that same clock is still reading through the probe);
    /// and — after recovery success and after the post-reconnect fade-in completes and the
    /// mixer is open again — once per the enlarged consumer set: quiesced device zones plus
    /// that device's mixed non-ASIO output holders. ASIO holders do not count, since they
    /// neither quiesce nor restore under the per-device-type rule. The recipe's final FX-expiry
    /// re-apply runs only on that reconnect branch — the first-attachment and teardown
    /// recipes go silent at the route rebuild, which they already own.
    /// The host fires the callback on detach and after restore completes.
    /// </summary>
    void SetChainRebuiltCallback(Func<Guid, Task>? onChainRebuilt);
}
