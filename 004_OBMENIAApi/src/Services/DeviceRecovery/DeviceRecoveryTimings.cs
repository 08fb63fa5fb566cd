namespace OBMENIA.Api.Services.DeviceRecovery;

/// <summary>
/// Timings consumed by DeviceOutputFaultObserver and TryRecoverDeviceAsync ONLY. EndpointMonitor and
/// OutputRecoveryService keep their own independently-configured EndpointReappearanceSettleDelay and
/// OutputRecoveryRetryDelays — changing this record never reaches them.
/// Default = release behavior; Immediate = zero-delay test variant.
/// </summary>
internal sealed record DeviceRecoveryTimings(
    TimeSpan FailedSettleDelay,
    TimeSpan EndpointPollInterval,
    int EndpointPollAttempts,
    IReadOnlyList<TimeSpan> RetryDelays,   // length = bounded attempt ceiling (MaxOutputRecoveryAttempts), NOT endpoint-requiring rungs
    TimeSpan AsioResetSettleDelay)
{
    /// <summary>
    /// The default retry ladder is 2 s, then 5 s, then 15 s, which caps recovery at three attempts
    /// and 22 s of total retry delay.
    /// </summary>
    public static DeviceRecoveryTimings Default { get; } = new(
        FailedSettleDelay: TimeSpan.FromSeconds(2),
        EndpointPollInterval: TimeSpan.FromSeconds(1),
        EndpointPollAttempts: 10,
        RetryDelays: [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)],
        AsioResetSettleDelay: TimeSpan.FromSeconds(1));

    /// <summary>
    /// The Immediate variant keeps the same attempt counts as Default and zeroes only the delays,
    /// so tests walk through the same number of steps.
    /// </summary>
    public static DeviceRecoveryTimings Immediate { get; } = new(
        FailedSettleDelay: TimeSpan.Zero,
        EndpointPollInterval: TimeSpan.Zero,
        EndpointPollAttempts: 10,
        RetryDelays: [TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero],
        AsioResetSettleDelay: TimeSpan.Zero);
}
