using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services.DeviceRecovery;

/// <summary>
/// Decides, alert by alert, whether to wait, re-check the endpoint, or re-open the device.
/// A pure state machine: it starts no timers and reads the clock only through an injectable
/// function, which keeps every transition unit-testable; <see cref="DeviceRecoveryService"/>
/// supplies the delays.
///
/// One instance lives per output device, and the service serializes all calls for that device
/// behind a gate. Calls return the <em>next</em> action for the service to perform.
/// </summary>
internal sealed class DeviceRecoveryPolicy
{
    /// <summary>
    /// At most this many successful re-opens after a reset inside
    /// <see cref="ResetRecoveryWindowMs"/>; a further reset inside that window gives up on the
    /// device. Three resets in 60 s.
    /// </summary>
    private const int ResetRecoveryLimit = 3;
    /// <summary>
    /// Milliseconds on the same clock as _clockMs; a recorded success older than this no longer
    /// counts toward ResetRecoveryLimit.
    /// </summary>
    private const long ResetRecoveryWindowMs = 60_000;

    private readonly Func<long> _clockMs;
    private readonly DeviceRecoveryTimings _timings;
    /// <summary>
    /// Clock readings of successful re-opens that followed a reset, oldest first, so
    /// StartAsioReopen can prune from the front.
    /// </summary>
    private readonly Queue<long> _resetRecoveries = new();
    /// <summary>
    /// Set only by StartAsioReopen and cleared by StartCheck, so only re-opens started by a reset
    /// are recorded in _resetRecoveries.
    /// </summary>
    private bool _attemptFromReset;

    /// <summary>
    /// True for a rate change: a disabled endpoint is polled up to EndpointPollAttempts times.
    /// False for an error: one check, then wait for the device to return.
    /// </summary>
    private bool _checkAfterReconnect;
    private int _checksLeft;
    private int _retriesUsed;
    /// <summary>
    /// The highest-ranked alert seen while Recovering; only one is kept, so a lesser alert arriving
    /// later is dropped.
    /// </summary>
    private AudioDeviceAlertKind? _followUp;

    public DeviceRecoveryPolicy(DeviceRecoveryTimings timings, Func<long>? clockMs = null)
    {
        _timings = timings;
        // Environment.TickCount64 is monotonic, so wall-clock changes cannot shrink or stretch the
        // reset window.
        _clockMs = clockMs ?? (() => Environment.TickCount64);
    }

    public RecoveryState State { get; private set; }

    /// <summary>
    /// A device was lost. Starts (or re-clocks) recovery; returns what to do next.
    /// </summary>
    public RecoveryAction OnAlert(AudioDeviceAlertKind kind)
    {
        // Only these four kinds drive recovery; capture kinds and anything else are ignored here.
        if (kind is not (AudioDeviceAlertKind.DeviceDisconnected or AudioDeviceAlertKind.DeviceError
            or AudioDeviceAlertKind.DeviceRateChanged or AudioDeviceAlertKind.ResetRecoveryNeeded)) return RecoveryAction.None;

        // In the middle of a re-open the shared audio service is busy. Remember what else was
        // reported and let that re-open's outcome decide - an alert here is most often just the
        // fallout of our own disconnect.
        if (State == RecoveryState.Recovering)
        {
            // Keeps the strongest alert by Rank, so a reset reported mid-recovery is never hidden
            // by a later disconnect.
            if (_followUp is null || Rank(kind) > Rank(_followUp.Value)) _followUp = kind;
            return RecoveryAction.None;
        }

        // Recovery has been abandoned. Only a reset or a rate change starts it again.
        if (State == RecoveryState.GaveUp && kind is not (AudioDeviceAlertKind.ResetRecoveryNeeded or AudioDeviceAlertKind.DeviceRateChanged))
            return RecoveryAction.None;

        switch (kind)
        {
            case AudioDeviceAlertKind.ResetRecoveryNeeded:
                return StartAsioReopen();

            // The device is gone - cancel whatever is pending and wait for it to return.
            case AudioDeviceAlertKind.DeviceDisconnected:
                State = RecoveryState.WaitingForReturn;
                return RecoveryAction.CancelPending;

            // A failed open is usually transient (the device is mid-release after a reset or a
            // rate change, or something else is briefly holding it): retry from a fresh reference.
            case AudioDeviceAlertKind.DeviceError:
                return StartCheck(afterReconnect: false, delay: _timings.FailedSettleDelay);

            // A rate change: poll the endpoint until it is there again.
            default:
                // Reached only for DeviceRateChanged, since the guard above lets just four kinds
                // through.
                return StartCheck(afterReconnect: true, delay: _timings.EndpointPollInterval);
        }
    }

    /// <summary>
    /// Result of a "is this device enabled?" check requested by a previous step.
    /// </summary>
    public RecoveryAction OnEndpointCheck(bool enabled)
    {
        if (State != RecoveryState.CheckingEndpoint) return RecoveryAction.None;

        if (enabled)
        {
            State = RecoveryState.RecoverPending;
            // A fresh re-open gets the whole RetryDelays budget again.
            _retriesUsed = 0;
            _followUp = null;
            return RecoveryAction.RecoverAfter(TimeSpan.Zero);
        }

        if (!_checkAfterReconnect)
        {
            State = RecoveryState.WaitingForReturn;
            return RecoveryAction.None;
        }

        // Pre-decrement: with EndpointPollAttempts = 3 the endpoint is checked three times in all
        // before giving up; with 1, a single disabled result gives up at once.
        if (--_checksLeft > 0)
        {
            return RecoveryAction.CheckEndpointAfter(_timings.EndpointPollInterval);
        }

        State = RecoveryState.GaveUp;
        return RecoveryAction.GiveUp;
    }

    /// <summary>
    /// Marks a pending re-open as in flight. False when an alert cancelled it in the meantime,
    /// in which case the caller must not enumerate or apply anything.
    /// </summary>
    public bool OnRecoverStarting()
    {
        if (State != RecoveryState.RecoverPending) return false;
        State = RecoveryState.Recovering;
        return true;
    }

    /// <summary>
    /// Result of re-opening the device.
    /// </summary>
    public RecoveryAction OnRecoverResult(RecoverOutcome outcome)
    {
        if (State != RecoveryState.Recovering) return RecoveryAction.None;

        // A success counts against the limit even when a follow-up alert is about to be handled:
        // this is what keeps a flapping interface from resetting the budget forever.
        if (outcome == RecoverOutcome.Recovered && _attemptFromReset) _resetRecoveries.Enqueue(_clockMs());

        // A pending follow-up replaces the outcome below, so Succeeded, RateChanged or a retry is
        // never reported when an alert came in meanwhile.
        if (_followUp is { } followUp)
        {
            _followUp = null;
            switch (followUp)
            {
                case AudioDeviceAlertKind.ResetRecoveryNeeded:
                    return StartAsioReopen();
                case AudioDeviceAlertKind.DeviceRateChanged:
                    return StartCheck(afterReconnect: true, _timings.EndpointPollInterval);
                case AudioDeviceAlertKind.DeviceDisconnected:
                    State = RecoveryState.WaitingForReturn;
                    return RecoveryAction.None;
                default:
                    return StartCheck(afterReconnect: false, _timings.FailedSettleDelay);
            }
        }

        switch (outcome)
        {
            case RecoverOutcome.Recovered:
                State = RecoveryState.Idle;
                return RecoveryAction.Succeeded;

            // Playing again, but at another sample rate: done, and reported as such.
            case RecoverOutcome.RateChanged:
                State = RecoveryState.Idle;
                return RecoveryAction.RateChanged;

            default:
                if (_retriesUsed < _timings.RetryDelays.Count)
                {
                    State = RecoveryState.RecoverPending;
                    // RetryDelays[i] is the wait before retry i+1; with three delays the fourth
                    // failure gives up.
                    return RecoveryAction.RecoverAfter(_timings.RetryDelays[_retriesUsed++]);
                }
                State = RecoveryState.GaveUp;
                return RecoveryAction.GiveUp;
        }
    }

    /// <summary>
    /// Higher wins when alerts pile up during a re-open: a reset outranks a rate change, which
    /// outranks a disconnect, which outranks an error.
    /// </summary>
    private static int Rank(AudioDeviceAlertKind kind) => kind switch
    {
        AudioDeviceAlertKind.ResetRecoveryNeeded => 4,
        AudioDeviceAlertKind.DeviceRateChanged => 3,
        AudioDeviceAlertKind.DeviceDisconnected => 2,
        _ => 1
    };

    private RecoveryAction StartCheck(bool afterReconnect, TimeSpan delay)
    {
        _attemptFromReset = false;
        State = RecoveryState.CheckingEndpoint;
        _checkAfterReconnect = afterReconnect;
        _checksLeft = afterReconnect ? _timings.EndpointPollAttempts : 1;
        return RecoveryAction.CheckEndpointAfter(delay);
    }

    /// <summary>
    /// Re-opens the device after a reset once the settle delay has passed. Successful re-opens
    /// older than the window stop counting; once the limit is reached inside the window the
    /// device is given up on.
    /// </summary>
    private RecoveryAction StartAsioReopen()
    {
        var now = _clockMs();

        // Strictly older than the window is dropped; a success exactly 60 000 ms old still counts.
        while (_resetRecoveries.Count > 0 && now - _resetRecoveries.Peek() > ResetRecoveryWindowMs)
            _resetRecoveries.Dequeue();

        // With three successes kept in the window, a fourth reset gives up rather than re-opening.
        if (_resetRecoveries.Count >= ResetRecoveryLimit)
        {
            State = RecoveryState.GaveUp;
            return RecoveryAction.GiveUp;
        }

        _attemptFromReset = true;
        State = RecoveryState.RecoverPending;
        _retriesUsed = 0;
        // Any follow-up gathered before now belongs to an attempt this one supersedes.
        _followUp = null;
        return RecoveryAction.RecoverAfter(_timings.AsioResetSettleDelay);
    }
}
