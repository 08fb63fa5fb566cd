using OBMENIA.Core.Domain.Enums;
using OBMENIA.SoundMachine.Api;

namespace OBMENIA.SoundMachine.Session;

/// <summary>
/// Outcome of one broker sign-in: the credentials on success, or the error
/// code and message on failure.
/// </summary>
public sealed record SmBrokerResult(
    bool Success,
    SmCredentials? Credentials,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// ErrorCode stays null, so FailureState reads BrokerFailed here; it only has meaning when
    /// Success is false.
    /// </summary>
    public static SmBrokerResult Ok(SmCredentials credentials) =>
        new(true, credentials, null, null);

    /// <summary>
    /// Codes must match the wire strings exactly, case included; any other code maps to
    /// BrokerFailed.
    /// </summary>
    public static SmBrokerResult Fail(string code, string message) =>
        new(false, null, code, message);

    /// <summary>Session state the wire error maps to; anything unknown is a broker failure.</summary>
    public SoundMachineSessionState FailureState =>
        ErrorCode switch
        {
            "SM_INVALID_USER" => SoundMachineSessionState.AuthFailed,
            "LICENSE_INVALID" or "FEATURE_NOT_ENABLED" => SoundMachineSessionState.LicenseRequired,
            "SM_REFUSED" => SoundMachineSessionState.PlaybackRefused,
            _ => SoundMachineSessionState.BrokerFailed
        };
}
