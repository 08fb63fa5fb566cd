/*
 * Exposes license management as HTTP routes under /api/license, each resolving LicenseManager from
 * dependency injection, calling one of its operations and turning the outcome into a
 * LicenseStatusResponse through MapStatusResponse. The handlers that can change the license
 * (activate, check, deactivate, trial, offline load) read the Streaming flag before the call and
 * hand it to RefreshStreamZones afterwards, which starts a background stream zone sync only when
 * that flag changed. Missing input gets 400, while a license operation that does not succeed still
 * answers 200 with Success false. Feature flags and limits in every response come from
 * LicenseManager at mapping time, not from the check result.
 */
using OBMENIA.Core.Abstractions;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Services;
using Microsoft.AspNetCore.Http.HttpResults;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Minimal API endpoints for license management, mounted under /api/license.
/// </summary>
public static class LicenseEndpoints
{
    /// <summary>
    /// Extension method run on the WebApplication at startup; every route goes into one group so
    /// all share the /api/license prefix and the License tag.
    /// </summary>
    public static void MapLicenseEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/license")
            .WithTags("License");

        // GET /api/license/status — current license status
        group.MapGet("/status", (LicenseManager licenseManager) =>
        {
            // CurrentStatus can be null before any check has run; MapStatusResponse turns that
            // into Status "none" with the message "License not checked yet."
            var response = MapStatusResponse(licenseManager.CurrentStatus, licenseManager);
            return Results.Ok(response);
        })
        .WithName("GetLicenseStatus")
        .WithSummary("Gets the current license status")
        .Produces<LicenseStatusResponse>(StatusCodes.Status200OK);

        // POST /api/license/activate — activate a license key
        group.MapPost("/activate", async (
            ActivateLicenseRequest request,
            LicenseManager licenseManager,
            IStreamZoneHost streamZoneHost,
            ILogger<LicenseStatusResponse> logger) =>
        {
            // Null, empty or whitespace-only keys are rejected with 400 before LicenseManager is
            // touched, so no license state changes and no zone refresh runs.
            if (string.IsNullOrWhiteSpace(request.LicenseKey))
            {
                return Results.BadRequest(new LicenseActivateResponse
                {
                    Success = false,
                    Message = "License key is required."
                });
            }

            // This must be read before ActivateAsync; read afterwards it would always match the
            // current value and RefreshStreamZones would never detect a change.
            var streamingWasEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming);
            var result = await licenseManager.ActivateAsync(request.LicenseKey);
            // Mapping runs after activation, so the feature flags in the response reflect the
            // newly applied license.
            var statusResponse = MapStatusResponse(result, licenseManager);
            RefreshStreamZones(streamingWasEnabled, licenseManager, streamZoneHost, logger);

            // Only Valid counts as success; every other status still returns 200 with Success
            // false and the result's own message, so clients must check Success rather than the
            // HTTP code.
            if (result.Status == LicenseStatus.Valid)
            {
                return Results.Ok(new LicenseActivateResponse
                {
                    Success = true,
                    Message = "License activated successfully.",
                    License = statusResponse
                });
            }

            return Results.Ok(new LicenseActivateResponse
            {
                Success = false,
                Message = result.Message,
                License = statusResponse
            });
        })
        .WithName("ActivateLicense")
        .WithSummary("Activates a license key on this machine")
        .Produces<LicenseActivateResponse>(StatusCodes.Status200OK);

        // POST /api/license/check — force license re-check
        group.MapPost("/check", async (
            LicenseManager licenseManager,
            IStreamZoneHost streamZoneHost,
            ILogger<LicenseStatusResponse> logger) =>
        {
            var streamingWasEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming);
            // The re-check result is returned as the bare status object, without the Success
            // wrapper that activate uses.
            var result = await licenseManager.ForceCheckAsync();
            RefreshStreamZones(streamingWasEnabled, licenseManager, streamZoneHost, logger);
            return Results.Ok(MapStatusResponse(result, licenseManager));
        })
        .WithName("CheckLicense")
        .WithSummary("Forces a license re-check against the server")
        .Produces<LicenseStatusResponse>(StatusCodes.Status200OK);

        // POST /api/license/deactivate — deactivate the license (remove license key)
        group.MapPost("/deactivate", async (
            LicenseManager licenseManager,
            IStreamZoneHost streamZoneHost,
            ILogger<LicenseStatusResponse> logger) =>
        {
            var streamingWasEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming);
            // DeactivateAsync yields only a bool, so the status to return is read back from
            // CurrentStatus right after it.
            var success = await licenseManager.DeactivateAsync();
            var result = licenseManager.CurrentStatus;
            RefreshStreamZones(streamingWasEnabled, licenseManager, streamZoneHost, logger);
            
            if (success)
            {
                return Results.Ok(MapStatusResponse(result, licenseManager));
            }
            
            // Zone refresh has already run above even when deactivation fails; the 400 body
            // carries Status "none" and a fixed message, with all feature flags left false.
            return Results.BadRequest(new LicenseStatusResponse
            {
                Status = "none",
                Message = "No license to deactivate."
            });
        })
        .WithName("DeactivateLicense")
        .WithSummary("Deactivates the license on this machine")
        .Produces<LicenseStatusResponse>(StatusCodes.Status200OK);

        // POST /api/license/trial — start a trial license
        group.MapPost("/trial", async (
            LicenseManager licenseManager,
            IStreamZoneHost streamZoneHost,
            ILogger<LicenseStatusResponse> logger) =>
        {
            var streamingWasEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming);
            var result = await licenseManager.StartTrialAsync();
            RefreshStreamZones(streamingWasEnabled, licenseManager, streamZoneHost, logger);
            // Trial success is judged by status Trial, not Valid, and both branches pass the
            // result's message through unchanged.
            if (result.Status == LicenseStatus.Trial)
            {
                return Results.Ok(new LicenseActivateResponse
            {
                    Success = true,
                    Message = result.Message,
                    License = MapStatusResponse(result, licenseManager)
                });
            }

            return Results.Ok(new LicenseActivateResponse
            {
                Success = false,
                Message = result.Message,
                License = MapStatusResponse(result, licenseManager)
            });
        })
        .WithName("StartTrial")
        .WithSummary("Starts a trial license for this machine")
        .Produces<LicenseActivateResponse>(StatusCodes.Status200OK);

        // POST /api/license/renewal-link — get a support-renewal checkout URL
        group.MapPost("/renewal-link", async (LicenseManager licenseManager) =>
        {
            // Getting a renewal link does not call RefreshStreamZones, and neither branch maps a
            // status response.
            var result = await licenseManager.GetRenewalLinkAsync();
            if (result.Success)
            {
                return Results.Ok(new RenewalLinkResponse
                {
                    Success = true,
                    CheckoutUrl = result.CheckoutUrl,
                    LicenseTypeName = result.LicenseTypeName,
                    SupportExpiresAt = result.SupportExpiresAt,
                    RenewalDays = result.RenewalDays
                });
            }

            // The failure branch fills ErrorCode, Message from ErrorMessage, and Unavailable from
            // IsPermanentlyUnavailable, leaving the success-only fields at their defaults.
            return Results.Ok(new RenewalLinkResponse
            {
                Success = false,
                ErrorCode = result.ErrorCode,
                Message = result.ErrorMessage,
                Unavailable = result.IsPermanentlyUnavailable
            });
        })
        .WithName("GetRenewalLink")
        .WithSummary("Gets a support-renewal checkout link for the active license")
        .Produces<RenewalLinkResponse>(StatusCodes.Status200OK);

        // POST /api/license/offline/request — generate a .req file content
        group.MapPost("/offline/request", (OfflineRequestBody body, LicenseManager licenseManager) =>
        {
            // Unlike activate, this check guards a synchronous call whose result is only text for
            // the client to save as a .req file; nothing here changes license state or refreshes
            // zones.
            if (string.IsNullOrWhiteSpace(body.LicenseKey))
            {
                return Results.BadRequest(new LicenseActivateResponse
                {
                    Success = false,
                    Message = "License key is required."
                });
            }

            var content = licenseManager.GenerateOfflineRequest(body.LicenseKey);
            return Results.Ok(new OfflineRequestResponse { Content = content });
        })
        .WithName("GenerateOfflineRequest")
        .WithSummary("Generates a .req file content for offline activation")
        .Produces<OfflineRequestResponse>(StatusCodes.Status200OK);

        // POST /api/license/offline/load — load a .lic file
        group.MapPost("/offline/load", async (
            OfflineLoadBody body,
            LicenseManager licenseManager,
            IStreamZoneHost streamZoneHost,
            ILogger<LicenseStatusResponse> logger) =>
        {
            if (string.IsNullOrWhiteSpace(body.LicFileContent))
            {
                return Results.BadRequest(new LicenseActivateResponse
                {
                    Success = false,
                    Message = "License file content is required."
                });
            }

            var streamingWasEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming);
            // The whole .lic file text is passed as a string; as with online activation, only
            // status Valid is reported as success.
            var result = await licenseManager.LoadOfflineLicenseAsync(body.LicFileContent);
            RefreshStreamZones(streamingWasEnabled, licenseManager, streamZoneHost, logger);

            if (result.Status == LicenseStatus.Valid)
            {
                return Results.Ok(new LicenseActivateResponse
                {
                    Success = true,
                    Message = "Offline license loaded successfully.",
                    License = MapStatusResponse(result, licenseManager)
                });
            }

            return Results.Ok(new LicenseActivateResponse
            {
                Success = false,
                Message = result.Message,
                License = MapStatusResponse(result, licenseManager)
            });
        })
        .WithName("LoadOfflineLicense")
        .WithSummary("Loads a .lic file for offline activation")
        .Produces<LicenseActivateResponse>(StatusCodes.Status200OK);
    }

    // After a license change the stream zones may need to stop, or start again.
    // When the Streaming feature was gained or lost, sync the zones in the background.
    private static void RefreshStreamZones(
        bool streamingWasEnabled,
        LicenseManager licenseManager,
        IStreamZoneHost streamZoneHost,
        ILogger logger)
    {
        // Comparing the before and after flags means a sync only happens on a transition, for
        // example a trial ending flips Streaming from true to false and the zones are synced so
        // they can stop.
        var streamingNowEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming);
        if (streamingNowEnabled == streamingWasEnabled)
        {
            return;
        }

        // Fire-and-forget so the HTTP response does not wait for the sync; because no one awaits
        // the task, failures are caught and logged here instead of being lost.
        _ = Task.Run(async () =>
        {
            try
            {
                await streamZoneHost.SyncAsync();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Stream zone refresh after a license change failed");
            }
        });
    }

    private static LicenseStatusResponse MapStatusResponse(
        LicenseCheckResult? status,
        LicenseManager licenseManager)
    {
        // Even with no status, the feature flags and limits are still read from LicenseManager, so
        // the response shows what is currently enabled.
        if (status == null)
        {
            return new LicenseStatusResponse
            {
                Status = "none",
                Message = "License not checked yet.",
                McpEnabled = licenseManager.IsEnabled(LicenseFeature.Mcp),
                ProcessLoopbackEnabled = licenseManager.IsEnabled(LicenseFeature.ProcessLoopback),
                DeviceLoopbackEnabled = licenseManager.IsEnabled(LicenseFeature.DeviceLoopback),
                StreamingEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming),
                TtsCloudEnabled = licenseManager.IsEnabled(LicenseFeature.TtsCloud),
                MaxZones = licenseManager.MaxZones(),
                AirPlayEnabled = licenseManager.IsEnabled(LicenseFeature.AirPlay),
                SoundMachineEnabled = licenseManager.IsEnabled(LicenseFeature.SoundMachine),
                UkraineAlarmEnabled = licenseManager.IsEnabled(LicenseFeature.UkraineAlarm),
                MaxAirPlayPlayers = licenseManager.MaxAirPlayPlayers()
            };
        }

        // The enum name is lowercased for the Status string, so LicenseStatus.Valid becomes
        // "valid" and LicenseStatus.Trial becomes "trial".
        var response = new LicenseStatusResponse
        {
            Status = status.Status.ToString().ToLowerInvariant(),
            Message = status.Message,
            DaysRemaining = status.DaysRemaining,
            McpEnabled = licenseManager.IsEnabled(LicenseFeature.Mcp),
            ProcessLoopbackEnabled = licenseManager.IsEnabled(LicenseFeature.ProcessLoopback),
            DeviceLoopbackEnabled = licenseManager.IsEnabled(LicenseFeature.DeviceLoopback),
            StreamingEnabled = licenseManager.IsEnabled(LicenseFeature.Streaming),
            TtsCloudEnabled = licenseManager.IsEnabled(LicenseFeature.TtsCloud),
            MaxZones = licenseManager.MaxZones(),
            AirPlayEnabled = licenseManager.IsEnabled(LicenseFeature.AirPlay),
            SoundMachineEnabled = licenseManager.IsEnabled(LicenseFeature.SoundMachine),
            UkraineAlarmEnabled = licenseManager.IsEnabled(LicenseFeature.UkraineAlarm),
            MaxAirPlayPlayers = licenseManager.MaxAirPlayPlayers()
        };

        // Without license details the integer fields stay 0, the booleans false and the strings
        // null in the response.
        if (status.License != null)
        {
            response.LicenseType = status.License.LicenseType;
            response.Features = status.License.Features;
            response.IsPermanent = status.License.IsPermanent;
            response.IsTrial = status.License.IsTrial;
            // Dates use the "O" round-trip ISO 8601 format, and stay null when the license has no
            // such date.
            response.ExpiresAt = status.License.ExpiresAt?.ToString("O");
            response.SupportExpiresAt = status.License.SupportExpiresAt?.ToString("O");
            response.LicensedTo = status.License.LicensedTo;
            response.LicenseKey = status.License.LicenseKey;
            response.Software = status.License.Software;
            response.MaxVersion = status.License.MaxVersion;
            response.LatestAllowedVersion = status.License.LatestAllowedVersion;
            response.LatestAllowedDownloadUrl = status.License.LatestAllowedDownloadUrl;
            response.LicenseTypeName = status.License.LicenseTypeName;
            response.SoftwareName = status.License.SoftwareName;
            response.SoftwareVersion = status.License.SoftwareVersion;
        }

        return response;
    }
}

// --- DTOs ---

public class ActivateLicenseRequest
{
    /// <summary>
    /// Defaults to an empty string, so a body without the property reaches the IsNullOrWhiteSpace
    /// check and gets 400.
    /// </summary>
    public string LicenseKey { get; set; } = "";
}

/// <summary>
/// Returned by activate, trial and offline load, and by the validation failures of activate,
/// offline request and offline load, where License is left null.
/// </summary>
public class LicenseActivateResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public LicenseStatusResponse? License { get; set; }
}

/// <summary>
/// Returned by status, check and deactivate, and nested in LicenseActivateResponse; Status defaults
/// to "none" and is otherwise a lowercased LicenseStatus name.
/// </summary>
public class LicenseStatusResponse
{
    public string Status { get; set; } = "none";
    public string? Message { get; set; }
    /// <summary>
    /// Copied from the check result as is; the remaining license fields come only from the result's
    /// License object.
    /// </summary>
    public int? DaysRemaining { get; set; }
    /// <summary>
    /// LicenseType and Features are passed through as raw integers from the license, with no
    /// decoding here.
    /// </summary>
    public int LicenseType { get; set; }
    public int Features { get; set; }
    public bool IsPermanent { get; set; }
    public bool IsTrial { get; set; }
    public string? ExpiresAt { get; set; }
    public string? SupportExpiresAt { get; set; }
    public string? LicensedTo { get; set; }
    public string? LicenseKey { get; set; }
    public string? Software { get; set; }
    public string? MaxVersion { get; set; }
    public string? LatestAllowedVersion { get; set; }
    public string? LatestAllowedDownloadUrl { get; set; }
    public string? LicenseTypeName { get; set; }
    public string? SoftwareName { get; set; }
    public string? SoftwareVersion { get; set; }
    /// <summary>
    /// Each of these flags is read from LicenseManager.IsEnabled for its matching LicenseFeature
    /// when the response is built.
    /// </summary>
    public bool McpEnabled { get; set; }
    public bool ProcessLoopbackEnabled { get; set; }
    public bool DeviceLoopbackEnabled { get; set; }
    public bool StreamingEnabled { get; set; }
    public bool TtsCloudEnabled { get; set; }
    /// <summary>
    /// Read from LicenseManager.MaxZones() at mapping time, independent of whether the result
    /// carries license details.
    /// </summary>
    public int MaxZones { get; set; }
    public bool AirPlayEnabled { get; set; }
    public bool SoundMachineEnabled { get; set; }
    public bool UkraineAlarmEnabled { get; set; }
    /// <summary>
    /// Read from LicenseManager.MaxAirPlayPlayers() at mapping time, like MaxZones.
    /// </summary>
    public int MaxAirPlayPlayers { get; set; }
}
