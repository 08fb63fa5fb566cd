using OBMENIA.Licensing.Models;

namespace OBMENIA.Licensing.Abstractions;

/// <summary>
/// Client for the licensing server API.
/// </summary>
public interface ILicenseClient
{
    /// <summary>Activates a license key on this machine.</summary>
    Task<ActivationResult> ActivateAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default);

    /// <summary>Validates a license key and returns fresh license info.</summary>
    Task<ValidationResult> ValidateAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default);

    /// <summary>Deactivates a license key on this machine.</summary>
    Task<bool> DeactivateAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default);

    /// <summary>Starts a trial license.</summary>
    Task<TrialResult> StartTrialAsync(string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default);

    /// <summary>Fetches a one-time renewal link for an expired / in-grace license. Read <c>CheckoutUrl</c> off the response.</summary>
    Task<RenewalLinkResult> GetRenewalLinkAsync(string licenseKey, string computerId, string computerName, string appVersion, CancellationToken ct = default);

    /// <summary>
    /// Creates a SoundMachine session for the given license, signing in with the
    /// supplied SoundMachine user name and password.
    /// </summary>
    Task<SoundMachineSessionResult> CreateSoundMachineSessionAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, string smUsername, string smPassword, CancellationToken ct = default);
}
