/*
 * Registers four HTTP endpoints under /api/ukrainealarm: a region list, reading and writing the
 * API key settings, and the monitor's current status. Every handler first checks authentication
 * through AuthContext and returns 401 on failure. The two settings handlers also require admin and
 * the UkraineAlarm license feature, returning 403 otherwise. Both settings handlers end in
 * BuildSettings, so responses report only whether a key is stored and a short suffix of it. The
 * key store is injected as nullable, so each handler that uses it copes with a null store.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.UkraineAlarm;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Endpoints;

public static class UkraineAlarmEndpoints
{
    /// <summary>
    /// Number of trailing key characters exposed as KeyHint; a key of this length or shorter gets
    /// no hint at all.
    /// </summary>
    private const int KeyHintLength = 4;

    public static void MapUkraineAlarmEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/ukrainealarm")
            .WithTags("UkraineAlarm");

        group.MapGet("regions", GetRegions)
            .WithName("GetUkraineAlarmRegions")
            .WithSummary("List the UkraineAlarm regions (oblasts, districts, communities) for the AirAlert trigger picker")
            .Produces<RegionListResponse>();

        group.MapGet("settings", GetSettings)
            .WithName("GetUkraineAlarmSettings")
            .WithSummary("Get the UkraineAlarm settings (whether an API key is set and its last 4 characters). "
                + "Admin only; needs the UkraineAlarm license feature (403 otherwise); never returns the key")
            .Produces<UkraineAlarmSettingsResponse>();

        group.MapPut("settings", UpdateSettings)
            .WithName("UpdateUkraineAlarmSettings")
            .WithSummary("Update the UkraineAlarm API key (trimmed). Key null keeps it, empty clears it. "
                + "The monitor's next poll (within about a minute) reports whether the key works. "
                + "Admin only; needs the UkraineAlarm license feature (403 otherwise)")
            .Produces<UkraineAlarmSettingsResponse>();

        group.MapGet("status", GetStatus)
            .WithName("GetUkraineAlarmStatus")
            .WithSummary("Get the UkraineAlarm monitor status (state, last poll, next retry, active regions). "
                + "The monitor polls /alerts once a minute while an AirAlert task needs it. "
                + "State NotLicensed: the license lacks the UkraineAlarm feature")
            .Produces<UkraineAlarmMonitorStatusResponse>();
    }

    internal static Results<Ok<RegionListResponse>, UnauthorizedHttpResult> GetRegions(
        AuthContext authContext, RegionTree regionTree)
    {
        // RequireAuth returning true means the caller is rejected, so true maps to 401.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        // Each region is copied into a response object, keeping ParentId so entries can be linked
        // to their parent region.
        var regions = regionTree.Regions
            .Select(r => new RegionResponse
            {
                Id = r.Id,
                Name = r.Name,
                Type = r.Type,
                ParentId = r.ParentId
            })
            .ToList();

        return TypedResults.Ok(new RegionListResponse { Regions = regions });
    }

    internal static Results<Ok<UkraineAlarmSettingsResponse>, UnauthorizedHttpResult, StatusCodeHttpResult> GetSettings(
        AuthContext authContext, LicenseManager licenseManager,
        [FromServices] IUkraineAlarmKeyStore? keyStore)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        // The admin check runs before the license check, so a non-admin gets 403 whatever the
        // license; both failures return the same 403.
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.UkraineAlarm))
            return TypedResults.StatusCode(403);

        return TypedResults.Ok(BuildSettings(keyStore));
    }

    internal static Results<Ok<UkraineAlarmSettingsResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>
        UpdateSettings(UpdateUkraineAlarmSettingsRequest request, AuthContext authContext, LicenseManager licenseManager,
            [FromServices] IUkraineAlarmKeyStore? keyStore)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.UkraineAlarm))
            return TypedResults.StatusCode(403);

        // A null Key writes nothing, and the handler just returns the current settings.
        if (request.Key != null)
        {
            // Without a store, an empty or whitespace key passes as a no-op clear and returns
            // settings with KeySet false, while a non-blank key gets 400.
            if (keyStore != null)
            {
                // Set trims; empty/whitespace clears
                keyStore.Set(request.Key);
            }
            else if (!string.IsNullOrWhiteSpace(request.Key))
            {
                return TypedResults.BadRequest("API key storage is not available on this platform.");
            }
        }

        return TypedResults.Ok(BuildSettings(keyStore));
    }

    internal static Results<Ok<UkraineAlarmMonitorStatusResponse>, UnauthorizedHttpResult> GetStatus(
        AuthContext authContext, UkraineAlarmMonitor monitor)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        // Current is read once into a local, so every field below is taken from the same object.
        var status = monitor.Current;
        return TypedResults.Ok(new UkraineAlarmMonitorStatusResponse
        {
            State = status.State.ToString(),
            LastPollAt = status.LastPollAt,
            RetryAt = status.RetryAt,
            ActiveRegions = status.ActiveRegions,
            Message = status.Message
        });
    }

    private static UkraineAlarmSettingsResponse BuildSettings(IUkraineAlarmKeyStore? keyStore)
    {
        // A null store yields a null key, which counts as not set, the same as an empty or
        // whitespace key.
        var key = keyStore?.Get();
        var set = !string.IsNullOrWhiteSpace(key);
        return new UkraineAlarmSettingsResponse
        {
            KeySet = set,
            KeyHint = set && key!.Length > KeyHintLength
                ? key[^KeyHintLength..]
                : null
        };
    }
}
