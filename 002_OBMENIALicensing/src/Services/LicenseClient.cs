/*
 * Sends each licence-server operation as one POST of a snake_case request model and maps the reply
 * envelope into a result object. Every public method goes through PostAsync, which uses
 * source-generated type info and reads the answer whatever the HTTP status. PostAsync folds
 * transport failures, timeouts, unreadable JSON and a null body into a failed envelope coded
 * NETWORK_ERROR. A result reports success only when the envelope says so and carries data. The
 * error code and message are copied either way, so a caller can tell an outage from a refusal.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Serialization;

namespace OBMENIA.Licensing.Services;

/// <summary>
/// <see cref="ILicenseClient"/> over HTTP: snake_case JSON bodies, answers in <see cref="ApiResponse{T}"/>.
/// Routes are relative to the HttpClient's BaseAddress. /license/validate and /saas/apprenewlink are named
/// by the request models; the activate, deactivate, trial and SoundMachine routes are not in the tree
/// (the key goes in the path where the body has none).
/// </summary>
public sealed class LicenseClient : ILicenseClient
{
    /// <summary>Error code when the server could not be reached or sent no readable answer.</summary>
    public const string NetworkError = "NETWORK_ERROR";

    /// <summary>
    /// The BaseAddress ends in a slash and the routes here have no leading slash, so each route
    /// resolves beneath the base path.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger<LicenseClient> _logger;

    public LicenseClient(HttpClient http, ILogger<LicenseClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<ActivationResult> ActivateAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default)
    {
        // The key is escaped into the path; for example "AB/CD" is sent as "AB%2FCD".
        var r = await PostAsync($"license/activate/{Uri.EscapeDataString(licenseKey)}",
            new ActivateRequest { ComputerId = computerId, ComputerName = computerName, AppVersion = appVersion },
            LicensingJsonContext.Default.ActivateRequest, LicensingJsonContext.Default.ApiResponseActivateResponseData, ct);
        // Data is ignored when the envelope reports failure, so such a result has Success false
        // and zero type and features, even if data was sent.
        var d = r.Success ? r.Data : null;
        return new ActivationResult
        {
            Success = d is not null,
            LicenseFile = d?.LicenseFile,
            LicenseType = d?.LicenseType ?? 0,
            Features = d?.Features ?? 0,
            ExpiresAt = d?.ExpiresAt,
            SupportExpiresAt = d?.SupportExpiresAt,
            ErrorCode = r.Error?.Code,
            ErrorMessage = r.Error?.Message,
        };
    }

    public async Task<ValidationResult> ValidateAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default)
    {
        var r = await PostAsync("license/validate",
            new ValidateRequest { LicenseKey = licenseKey, ComputerId = computerId, ComputerName = computerName },
            LicensingJsonContext.Default.ValidateRequest, LicensingJsonContext.Default.ApiResponseValidateResponseData, ct);
        // Success only means the server answered with data. Whether the licence is good is in
        // Valid, and LicenseManager requires both before it accepts the returned file.
        var d = r.Success ? r.Data : null;
        return new ValidationResult
        {
            Success = d is not null,
            Valid = d?.Valid ?? false,
            LicenseFile = d?.LicenseFile,
            LicenseType = d?.LicenseType ?? 0,
            Features = d?.Features ?? 0,
            ExpiresAt = d?.ExpiresAt,
            GracePeriodRemaining = d?.GracePeriodRemaining,
            SupportExpiresAt = d?.SupportExpiresAt,
            ErrorCode = r.Error?.Code,
            ErrorMessage = r.Error?.Message,
        };
    }

    public async Task<bool> DeactivateAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default)
    {
        var r = await PostAsync($"license/deactivate/{Uri.EscapeDataString(licenseKey)}",
            new DeactivateRequest { ComputerId = computerId, ComputerName = computerName },
            LicensingJsonContext.Default.DeactivateRequest, LicensingJsonContext.Default.ApiResponseDeactivateResponseData, ct);
        // No data is needed here, so the envelope's flag alone decides; a network failure gives
        // false.
        return r.Success;
    }

    public async Task<TrialResult> StartTrialAsync(string softwareName, string computerId, string computerName, string appVersion, CancellationToken ct = default)
    {
        var r = await PostAsync("license/trial",
            new TrialRequest { SoftwareName = softwareName, ComputerId = computerId, ComputerName = computerName, AppVersion = appVersion },
            LicensingJsonContext.Default.TrialRequest, LicensingJsonContext.Default.ApiResponseTrialResponseData, ct);
        var d = r.Success ? r.Data : null;
        return new TrialResult
        {
            Success = d is not null,
            Trial = d?.Trial ?? false,
            LicenseFile = d?.LicenseFile,
            Features = d?.Features ?? 0,
            ExpiresAt = d?.ExpiresAt,
            Status = d?.Status,
            ErrorCode = r.Error?.Code,
            ErrorMessage = r.Error?.Message,
        };
    }

    public async Task<RenewalLinkResult> GetRenewalLinkAsync(string licenseKey, string computerId, string computerName, string appVersion, CancellationToken ct = default)
    {
        var r = await PostAsync("saas/apprenewlink",
            new RenewalLinkRequest { LicenseKey = licenseKey, ComputerId = computerId, ComputerName = computerName, AppVersion = appVersion },
            LicensingJsonContext.Default.RenewalLinkRequest, LicensingJsonContext.Default.ApiResponseRenewalLinkResponseData, ct);
        var d = r.Success ? r.Data : null;
        return new RenewalLinkResult
        {
            Success = d is not null,
            CheckoutUrl = d?.CheckoutUrl,
            LicenseTypeName = d?.LicenseTypeName,
            SupportExpiresAt = d?.SupportExpiresAt,
            RenewalDays = d?.RenewalDays,
            ErrorCode = r.Error?.Code,
            ErrorMessage = r.Error?.Message,
        };
    }

    public async Task<SoundMachineSessionResult> CreateSoundMachineSessionAsync(string licenseKey, string softwareName, string computerId, string computerName, string appVersion, string smUsername, string smPassword, CancellationToken ct = default)
    {
        // The account credentials go to the licence server in the body. A successful answer
        // returns the app id, secret and token that SoundMachine requests are later signed with.
        var r = await PostAsync("license/soundmachine/session",
            new SoundMachineSessionRequest
            {
                LicenseKey = licenseKey, SoftwareName = softwareName, ComputerId = computerId, ComputerName = computerName,
                AppVersion = appVersion, SmUsername = smUsername, SmPassword = smPassword,
            },
            LicensingJsonContext.Default.SoundMachineSessionRequest, LicensingJsonContext.Default.ApiResponseSoundMachineSessionResponseData, ct);
        var d = r.Success ? r.Data : null;
        return new SoundMachineSessionResult
        {
            Success = d is not null,
            AppId = d?.AppId,
            AppSecret = d?.AppSecret,
            AccessToken = d?.AccessToken,
            ErrorCode = r.Error?.Code,
            ErrorMessage = r.Error?.Message,
        };
    }

    /// <summary>
    /// Posts the body and reads the envelope whatever the HTTP status. Never throws for an unreachable
    /// server or an unreadable answer: those come back as a failed envelope with <see cref="NetworkError"/>.
    /// </summary>
    private async Task<ApiResponse<T>> PostAsync<TRequest, T>(string path, TRequest body,
        JsonTypeInfo<TRequest> requestInfo, JsonTypeInfo<ApiResponse<T>> responseInfo, CancellationToken ct)
    {
        // The filter catches a TaskCanceledException only when the caller did not cancel, which is
        // the HttpClient's own timeout. A cancellation the caller requested still propagates.
        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, requestInfo, ct);
            // A body holding the JSON literal null deserialises to null. It becomes a failed
            // envelope whose message carries the status, such as "(HTTP 502)". An empty or
            // non-JSON body throws JsonException instead and is caught below.
            return await response.Content.ReadFromJsonAsync(responseInfo, ct)
                ?? Failed<T>($"The license server sent an empty answer (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // The path is logged, never the body, so keys and passwords in the request stay out of
            // the log.
            _logger.LogWarning(ex, "License server request {Path} failed", path);
            return Failed<T>("The license server could not be reached.");
        }
    }

    /// <summary>
    /// Both the unreachable and the empty-answer cases use the NetworkError code, so LicenseManager
    /// keeps its local result for either.
    /// </summary>
    private static ApiResponse<T> Failed<T>(string message)
        => new() { Success = false, Error = new ApiError { Code = NetworkError, Message = message } };
}
