/*
 * Names the recovery steps as an enum and pairs a chosen step with an optional wait in a small
 * value type.
 */
namespace OBMENIA.Api.Services.DeviceRecovery;

internal enum RecoveryActionKind
{
    None,
    CheckEndpoint,
    Recover,
    CancelPending,
    GiveUp,
    Succeeded,
    RateChanged,
}

/// <summary>
/// Delay defaults to zero. Of the factories, only CheckEndpointAfter and RecoverAfter set a delay;
/// the other shared instances carry TimeSpan.Zero.
/// </summary>
internal readonly record struct RecoveryAction(RecoveryActionKind Kind, TimeSpan Delay = default)
{
    public static RecoveryAction None { get; } = new(RecoveryActionKind.None);
    public static RecoveryAction CheckEndpointAfter(TimeSpan delay) => new(RecoveryActionKind.CheckEndpoint, delay);
    public static RecoveryAction RecoverAfter(TimeSpan delay) => new(RecoveryActionKind.Recover, delay);
    public static RecoveryAction CancelPending { get; } = new(RecoveryActionKind.CancelPending);
    public static RecoveryAction GiveUp { get; } = new(RecoveryActionKind.GiveUp);
    public static RecoveryAction Succeeded { get; } = new(RecoveryActionKind.Succeeded);
    public static RecoveryAction RateChanged { get; } = new(RecoveryActionKind.RateChanged);
}
