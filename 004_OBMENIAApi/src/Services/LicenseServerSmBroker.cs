/*
 * Exchanges a username and password for SoundMachine credentials through the licence manager, and
 * maps its result to a broker success or failure.
 */
using OBMENIA.Licensing.Services;
using OBMENIA.SoundMachine.Api;
using OBMENIA.SoundMachine.Session;

namespace OBMENIA.Api.Services;

/// <summary>
/// Obtains per-session SoundMachine credentials from the licensing server.
/// </summary>
public sealed class LicenseServerSmBroker : ISmCredentialBroker
{
    private readonly LicenseManager _licenseManager;

    public LicenseServerSmBroker(LicenseManager licenseManager)
    {
        _licenseManager = licenseManager;
    }

    public async Task<SmBrokerResult> CreateSessionAsync(
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        var result =
            await _licenseManager.CreateSoundMachineSessionAsync(username, password, cancellationToken);

        // Success needs all three credential values present; a success flag with any of them
        // missing falls through to failure.
        if (result is { Success: true, AppId: not null, AppSecret: not null, AccessToken: not null })
            return SmBrokerResult.Ok(new SmCredentials(result.AppId, result.AppSecret, result.AccessToken));

        // The defaults ensure a failure always carries a code and a message.
        return SmBrokerResult.Fail(
            result.ErrorCode ?? "UNKNOWN",
            result.ErrorMessage ?? "SoundMachine sign-in failed");
    }
}
