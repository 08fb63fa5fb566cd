using System.Collections.Concurrent;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Services.DeviceRecovery;

/// <summary>
/// Background recovery for output devices this server streams to.
///
/// Core publishes <see cref="AudioDeviceAlertEvent"/> when a device drops or errors; without an
/// answer that device stays dead even after it comes back. This service re-opens the device once
/// it is actually there again.
///
/// Only devices the recovery target knows about are recovered; alerts for any other device are
/// ignored.
/// </summary>
internal sealed class DeviceRecoveryService : BackgroundService
{
    /// <summary>
    /// State for one output device. Scheduled steps for it run on pool threads, so the policy is
    /// only ever touched while holding <see cref="Gate"/>; the delays and disposal happen outside it.
    /// </summary>
    private sealed class Slot
    {
        public Slot(string name, DeviceType deviceType, DeviceRecoveryTimings timings)
        {
            Name = name;
            DeviceType = deviceType;
            Policy = new DeviceRecoveryPolicy(timings);
        }

        public string Name { get; }
        public DeviceType DeviceType { get; }
        public DeviceRecoveryPolicy Policy { get; }
        /// <summary>
        /// Guards Policy and Pending; never held across an await, since the re-open step takes it
        /// twice around RecoverAsync.
        /// </summary>
        public Lock Gate { get; } = new();

        /// <summary>The delayed step currently waiting to run, or null.</summary>
        public CancellationTokenSource? Pending { get; set; }
    }

    private readonly IEventPublisher _eventPublisher;
    private readonly IDeviceRecoveryTarget _target;
    private readonly AppSettings _settings;
    private readonly DeviceRecoveryTimings _timings;
    private readonly ILogger<DeviceRecoveryService> _logger;
    private readonly ConcurrentDictionary<Guid, Slot> _slots = new();

    // Tracked so WaitForIdleAsync can wait for the work scheduled so far.
    private readonly ConcurrentDictionary<Task, byte> _inflight = new();

    public DeviceRecoveryService(
        IEventPublisher eventPublisher,
        IDeviceRecoveryTarget target,
        AppSettings settings,
        DeviceRecoveryTimings timings,
        ILogger<DeviceRecoveryService> logger)
    {
        _eventPublisher = eventPublisher;
        _target = target;
        _settings = settings;
        _timings = timings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var evt in _eventPublisher.SubscribeAsync<AudioDeviceAlertEvent>(stoppingToken))
                await HandleAlertAsync(evt, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Handles one reported alert.
    /// </summary>
    internal async Task HandleAlertAsync(AudioDeviceAlertEvent evt, CancellationToken ct)
    {
        if (!_settings.AutoRecoverOutputDevices) return;
        // These kinds are the ones this service publishes itself, so skipping them keeps its own
        // announcements from feeding back as alerts.
        if (evt.Kind is AudioDeviceAlertKind.CaptureDeviceError or AudioDeviceAlertKind.CaptureDeviceRecovered
            or AudioDeviceAlertKind.CaptureRateChanged) return;

        RecoverableDevice? device;
        try
        {
            device = await _target.FindAsync(evt.DeviceName, evt.DeviceType, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Device recovery: could not resolve device {Device} for {Kind}", evt.DeviceName, evt.Kind);
            return;
        }

        if (device is null) return; // not one of ours

        // One slot per device id for the life of the service; the name and type come from the
        // first alert's lookup.
        var slot = _slots.GetOrAdd(device.Id, _ => new Slot(device.Name, device.DeviceType, _timings));

        RecoveryAction next;
        lock (slot.Gate)
        {
            next = slot.Policy.OnAlert(evt.Kind);
            _logger.LogInformation("Device recovery: {Device} reported {Kind} -> {State}, next {Action}",
                slot.Name, evt.Kind, slot.Policy.State, next.Kind);
        }

        Apply(device.Id, slot, next, ct);
    }

    /// <summary>
    /// Waits until all recovery work scheduled so far has settled.
    ///
    /// <para>Waits for every task this service has started; when none are running it yields once
    /// so the work those tasks schedule in turn is waited for too.</para>
    /// </summary>
    internal async Task WaitForIdleAsync()
    {
        // Loops because finishing tasks may schedule more; Task.Yield lets continuations add those
        // before the next emptiness check.
        while (!_inflight.IsEmpty)
        {
            await Task.WhenAll(_inflight.Keys);
            await Task.Yield();
        }
    }

    /// <summary>
    /// Performs one policy answer. Returns promptly: a delay or a re-open runs behind the event
    /// reader so a busy device cannot stall the rest of the stream.
    /// </summary>
    private void Apply(Guid id, Slot slot, RecoveryAction action, CancellationToken ct)
    {
        switch (action.Kind)
        {
            case RecoveryActionKind.None:
                return;

            case RecoveryActionKind.CancelPending:
                // Done outside the gate that OnAlert held; ReplacePending takes the gate itself
                // and disposes the old source outside it.
                ReplacePending(slot, next: null);
                return;

            case RecoveryActionKind.CheckEndpoint:
                Schedule(id, slot, action.Delay, ct, () =>
                {
                    var enabled = _target.IsEndpointEnabled(id);
                    // The endpoint is queried outside the gate; only the policy call is locked.
                    lock (slot.Gate) return Task.FromResult(slot.Policy.OnEndpointCheck(enabled));
                });
                return;

            case RecoveryActionKind.Recover:
                Schedule(id, slot, action.Delay, ct, async () =>
                {
                    lock (slot.Gate)
                    {
                        // An alert may have cancelled this while it waited.
                        if (!slot.Policy.OnRecoverStarting()) return RecoveryAction.None;
                    }

                    RecoverOutcome outcome;
                    try
                    {
                        _logger.LogInformation("Device recovery: re-opening {Device}", slot.Name);
                        outcome = await _target.RecoverAsync(id, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Device recovery: re-opening {Device} threw", slot.Name);
                        // A thrown re-open counts as Failed, so it uses the retry budget instead
                        // of ending the attempt.
                        outcome = RecoverOutcome.Failed;
                    }

                    lock (slot.Gate)
                    {
                        var next = slot.Policy.OnRecoverResult(outcome);
                        _logger.LogInformation("Device recovery: re-open of {Device} -> {Outcome} -> {State}, next {Action}",
                            slot.Name, outcome, slot.Policy.State, next.Kind);
                        return next;
                    }
                });
                return;

            case RecoveryActionKind.Succeeded:
                _logger.LogInformation("Device recovery: {Device} recovered", slot.Name);
                // The capture kinds are reused for announcements; HandleAlertAsync ignores them,
                // so publishing cannot restart recovery.
                Track(Publish(slot, AudioDeviceAlertKind.CaptureDeviceRecovered));
                return;

            case RecoveryActionKind.GiveUp:
                _logger.LogWarning("Device recovery: giving up on {Device}; a restart of OBMENIA is needed", slot.Name);
                Track(Publish(slot, AudioDeviceAlertKind.CaptureDeviceError));
                return;

            case RecoveryActionKind.RateChanged:
                _logger.LogWarning(
                    "Device recovery: {Device} plays at another sample rate (converted); switching the rate back re-opens it",
                    slot.Name);
                Track(Publish(slot, AudioDeviceAlertKind.CaptureRateChanged));
                return;
        }
    }

    /// <summary>
    /// Runs <paramref name="step"/> after <paramref name="delay"/> unless an event cancels it
    /// first, then performs whatever it returns. One pending step per device.
    /// </summary>
    private void Schedule(Guid id, Slot slot, TimeSpan delay, CancellationToken ct, Func<Task<RecoveryAction>> step)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Installing the new source cancels the previous step first, so the device never has two
        // delayed steps waiting.
        ReplacePending(slot, cts);

        Track(Run());

        async Task Run()
        {
            try
            {
                if (delay > TimeSpan.Zero) await Task.Delay(delay, cts.Token);
                // Catches a cancellation arriving when no delay ran, or just after it finished,
                // before the step touches the policy.
                cts.Token.ThrowIfCancellationRequested();

                var next = await step();
                // Uses the service token, not cts, so the next step links to ct and is not
                // cancelled along with this one's source.
                Apply(id, slot, next, ct);
            }
            catch (OperationCanceledException) { /* superseded by a newer alert */ }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Device recovery step failed for {Device}", slot.Name);
            }
        }
    }

    /// <summary>
    /// Installs <paramref name="next"/> as the pending step, cancelling and disposing whatever it
    /// replaces.
    /// </summary>
    private static void ReplacePending(Slot slot, CancellationTokenSource? next)
    {
        CancellationTokenSource? previous;
        lock (slot.Gate)
        {
            previous = slot.Pending;
            slot.Pending = next;
        }

        if (previous is null) return;

        previous.Cancel();
        // Disposing here while Run may still read cts.Token is why Run swallows every exception
        // and only logs it.
        previous.Dispose();
    }

    private Task Publish(Slot slot, AudioDeviceAlertKind kind) =>
        _eventPublisher.PublishAsync(new AudioDeviceAlertEvent
        {
            DeviceName = slot.Name,
            DeviceType = slot.DeviceType,
            Kind = kind
        }, CancellationToken.None);

    private void Track(Task task)
    {
        _inflight.TryAdd(task, 0);
        // Removes the task whichever way it ends, so a faulted or cancelled step cannot hold
        // WaitForIdleAsync forever.
        task.ContinueWith(t => _inflight.TryRemove(t, out _), TaskScheduler.Default);
    }
}
