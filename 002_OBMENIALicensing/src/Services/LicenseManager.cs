using System.Text;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Models;

namespace OBMENIA.Licensing.Services;

/// <summary>
/// Holds the licence status of this computer. A stored licence counts only when its Ed25519 signature
/// verifies against the compiled-in keys, it is bound to this computer ID and its dates, the clock and the
/// version gate allow it; it is revalidated online when its token has expired, when it is a legacy (HS256)
/// token, and after an app upgrade. Every change of <see cref="LicenseCheckResult.Status"/> raises
/// <see cref="StatusChanged"/>.
/// </summary>
public sealed class LicenseManager
{
    private readonly ILicenseClient _client;
    private readonly ILicenseStore _store;
    private readonly IHardwareIdProvider _hwId;
    private readonly LicenseValidator _validator;
    private readonly OfflineActivationService _offline;
    private readonly ILogger<LicenseManager> _logger;
    private readonly TimeProvider _time;
    private readonly string _appVersion;

    public LicenseManager(
        ILicenseClient client,
        ILicenseStore store,
        IHardwareIdProvider hwId,
        LicenseValidator validator,
        OfflineActivationService offline,
        ILogger<LicenseManager> logger,
        TimeProvider time,
        string appVersion)
    {
        _client = client;
        _store = store;
        _hwId = hwId;
        _validator = validator;
        _offline = offline;
        _logger = logger;
        _time = time;
        _appVersion = appVersion;
    }

    /// <summary>The latest result, or null before the first check.</summary>
    public LicenseCheckResult? CurrentStatus { get; private set; }

    /// <summary>(previous, current) on every change of status; previous is null on the first check.</summary>
    public event Action<LicenseCheckResult, LicenseCheckResult>? StatusChanged;

    /// <summary>Checks the stored licence, going online only when the token needs it.</summary>
    public Task<LicenseCheckResult> CheckLicenseAsync() => CheckAsync(false, CancellationToken.None);

    /// <summary>Re-checks the stored licence against the server.</summary>
    public Task<LicenseCheckResult> ForceCheckAsync() => CheckAsync(true, CancellationToken.None);

    /// <summary>The runtime re-check (dates, clock, expired token).</summary>
    public Task RecheckAsync(CancellationToken ct) => CheckAsync(false, ct);

    public async Task<LicenseCheckResult> ActivateAsync(string licenseKey)
    {
        var r = await _client.ActivateAsync(licenseKey.Trim(), LicenseConstants.SoftwareName,
            _hwId.GetComputerId(), _hwId.GetComputerName(), _appVersion);
        if (!r.Success || string.IsNullOrEmpty(r.LicenseFile))
            return LicenseCheckResult.None(r.ErrorMessage ?? "Activation failed.");
        return SetIfAccepted(await AcceptAsync(r.LicenseFile));
    }

    public async Task<LicenseCheckResult> StartTrialAsync()
    {
        // The marker outlives the licence file, so a deleted trial cannot be started again.
        if (await _store.IsTrialUsedAsync())
            return LicenseCheckResult.TrialExpired();

        var r = await _client.StartTrialAsync(LicenseConstants.SoftwareName,
            _hwId.GetComputerId(), _hwId.GetComputerName(), _appVersion);
        if (!r.Success || string.IsNullOrEmpty(r.LicenseFile))
            return LicenseCheckResult.None(r.ErrorMessage ?? "The trial could not be started.");
        return SetIfAccepted(await AcceptAsync(r.LicenseFile));
    }

    /// <summary>Frees this computer's seat on the server and removes the local licence. False when there is none.</summary>
    public async Task<bool> DeactivateAsync()
    {
        var jwt = await _store.LoadAsync();
        var key = jwt is null ? null : _validator.ParseJwt(jwt)?.LicenseKey;
        if (string.IsNullOrEmpty(key)) return false;

        if (!await _client.DeactivateAsync(key, LicenseConstants.SoftwareName,
                _hwId.GetComputerId(), _hwId.GetComputerName(), _appVersion))
            _logger.LogWarning("The license server did not confirm the deactivation; removing the local license anyway");
        await _store.DeleteAsync();
        SetStatus(LicenseCheckResult.None("License deactivated."));
        return true;
    }

    public async Task<RenewalLinkResult> GetRenewalLinkAsync()
    {
        var key = CurrentStatus?.License?.LicenseKey;
        if (string.IsNullOrEmpty(key))
            return new RenewalLinkResult { ErrorMessage = "No license to renew." };
        return await _client.GetRenewalLinkAsync(key, _hwId.GetComputerId(), _hwId.GetComputerName(), _appVersion);
    }

    /// <summary>Content of the .req file for offline activation.</summary>
    public string GenerateOfflineRequest(string licenseKey) => _offline.GenerateRequestFile(licenseKey.Trim(), _appVersion);

    public async Task<LicenseCheckResult> LoadOfflineLicenseAsync(string licFileContent)
    {
        // LoadLicenseFile checks the envelope, the signature and the computer ID.
        var license = _offline.LoadLicenseFile(licFileContent);
        var jwt = license is null ? null : _offline.ExtractJwtFromLicFile(licFileContent);
        if (license is null || jwt is null)
            return LicenseCheckResult.None("The license file is not valid for this computer.");
        return SetIfAccepted(await AdoptAsync(license, jwt));
    }

    public async Task<SoundMachineSessionResult> CreateSoundMachineSessionAsync(string smUsername, string smPassword, CancellationToken ct)
    {
        var key = CurrentStatus?.License?.LicenseKey;
        if (string.IsNullOrEmpty(key))
            return new SoundMachineSessionResult { ErrorCode = "LICENSE_INVALID", ErrorMessage = "No active license." };
        return await _client.CreateSoundMachineSessionAsync(key, LicenseConstants.SoftwareName,
            _hwId.GetComputerId(), _hwId.GetComputerName(), _appVersion, smUsername, smPassword, ct);
    }

    private async Task<LicenseCheckResult> CheckAsync(bool online, CancellationToken ct)
    {
        var jwt = await _store.LoadAsync();
        if (jwt is null) return SetStatus(LicenseCheckResult.None());

        var verdict = _validator.VerifySignature(jwt);
        var license = verdict == SignatureVerdict.Invalid ? null : _validator.ParseJwt(jwt);
        if (license is null) return SetStatus(LicenseCheckResult.None("The stored license could not be verified."));

        // A wound-back clock is not mended by the server: its fresh token would be "issued in the future" too.
        if (await IsClockSuspectAsync(license)) return SetStatus(ClockSuspect());

        // A legacy token cannot be verified here, so nothing in it counts until the server renews it.
        var result = verdict == SignatureVerdict.Legacy
            ? LicenseCheckResult.WithStatus(LicenseStatus.NeedsValidation, "License token must be renewed. Contacting server...")
            : Evaluate(license);

        // Offline licences never go online. After an upgrade the server re-checks the version gate.
        if (!license.IsOffline && (online || result.Status == LicenseStatus.NeedsValidation
                                   || await _store.GetValidatedVersionAsync() != _appVersion))
            result = await ValidateOnlineAsync(license.LicenseKey, result, ct);

        return SetStatus(result);
    }

    /// <summary>Asks the server; when it cannot be reached the local result stands.</summary>
    private async Task<LicenseCheckResult> ValidateOnlineAsync(string licenseKey, LicenseCheckResult local, CancellationToken ct)
    {
        var r = await _client.ValidateAsync(licenseKey, LicenseConstants.SoftwareName,
            _hwId.GetComputerId(), _hwId.GetComputerName(), _appVersion, ct);
        if (r.Success && r.Valid && !string.IsNullOrEmpty(r.LicenseFile))
            return await AcceptAsync(r.LicenseFile);
        if (r.ErrorCode == LicenseClient.NetworkError)
            return local;

        return LicenseCheckResult.WithStatus(r.ErrorCode == "KEY_REVOKED" ? LicenseStatus.Revoked : LicenseStatus.None,
            r.ErrorMessage ?? "The license server did not confirm this license.");
    }

    /// <summary>
    /// Takes a licence file from the server: it must verify and be bound to this computer, then it is stored.
    /// A rejected one comes back with status None and changes nothing.
    /// </summary>
    private Task<LicenseCheckResult> AcceptAsync(string licenseFile)
    {
        // The server sends the JWT itself or base64 of it ('.' is not a base64 character).
        var jwt = licenseFile.Count(c => c == '.') == 2
            ? licenseFile
            : Encoding.UTF8.GetString(Convert.FromBase64String(licenseFile));
        var license = _validator.VerifySignature(jwt) == SignatureVerdict.Verified ? _validator.ParseJwt(jwt) : null;
        if (license is null)
            return Task.FromResult(LicenseCheckResult.None("The license from the server could not be verified."));
        return AdoptAsync(license, jwt);
    }

    /// <summary>Stores a verified licence unless the clock is suspect or it belongs to another computer.</summary>
    private async Task<LicenseCheckResult> AdoptAsync(LicenseInfo license, string jwt)
    {
        if (await IsClockSuspectAsync(license)) return ClockSuspect();
        var result = Evaluate(license);
        if (result.Status == LicenseStatus.None) return result;

        await _store.SaveAsync(jwt);
        await _store.SetValidatedVersionAsync(_appVersion);
        if (license.IsTrial) await _store.MarkTrialUsedAsync();
        return result;
    }

    private async Task<bool> IsClockSuspectAsync(LicenseInfo license)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var lastSeen = await _store.GetLastSeenUtcAsync();
        if (LicenseClock.IsSuspect(now, lastSeen, license.IssuedAt)) return true;
        // A high-water mark: only ever moved forward.
        if (lastSeen is null || now > lastSeen) await _store.SetLastSeenUtcAsync(now);
        return false;
    }

    private static LicenseCheckResult ClockSuspect() => LicenseCheckResult.WithStatus(LicenseStatus.NeedsValidation,
        "The system clock appears to have been set back. Correct the date and time, then check the license again.");

    /// <summary>Computer ID, dates, support expiry and version gate of a verified licence.</summary>
    private LicenseCheckResult Evaluate(LicenseInfo license)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var result = _validator.ValidateLocally(license, _hwId.GetComputerId());
        if (result.License is null) return result;

        if (IsAbove(_appVersion, license.MaxVersion))
            return LicenseCheckResult.WithStatus(LicenseStatus.VersionGated,
                $"This license covers versions up to {license.MaxVersion}; this is version {_appVersion}.");
        if (result.Status == LicenseStatus.Valid && license.SupportExpiresAt < now)
            return new LicenseCheckResult
            {
                Status = LicenseStatus.SupportExpired,
                License = license,
                Message = "Software support has expired. Renew support to receive updates."
            };
        return result;
    }

    /// <summary>Versions compare in 4-part form, so 6.10.100 and 6.10.100.0 are equal. No maximum, no gate.</summary>
    private static bool IsAbove(string version, string? max)
    {
        static Version Four(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return Version.TryParse(version, out var v) && Version.TryParse(max, out var m) && Four(v) > Four(m);
    }

    private LicenseCheckResult SetIfAccepted(LicenseCheckResult result)
        => result.Status == LicenseStatus.None ? result : SetStatus(result);

    private LicenseCheckResult SetStatus(LicenseCheckResult result)
    {
        var previous = CurrentStatus;
        CurrentStatus = result;
        _logger.LogDebug("License status {Status}: {Message}", result.Status, result.Message);
        if (previous?.Status != result.Status)
            StatusChanged?.Invoke(previous!, result);
        return result;
    }
}
