using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace OBMENIA.Api.UkraineAlarm;

/// <summary>
/// Reads the active alerts from the ukrainealarm.com API (<c>GET api/v3/alerts</c>, the key in the
/// Authorization header) on the named HttpClient "UkraineAlarm". Failures come back as results, never
/// as exceptions: 401 is an invalid key, 429 is rate limiting (with the server's Retry-After), a network
/// failure or any other non-success status is unreachable, and a body that is not the expected JSON is
/// malformed.
/// </summary>
public sealed class UkraineAlarmClient(IHttpClientFactory httpClientFactory, IConfiguration configuration) : IUkraineAlarmClient
{
    /// <summary>Configuration key or environment variable holding the API's base URL.</summary>
    public const string ApiUrlSetting = "OBMENIA_UKRAINEALARM_API";
    public const string DefaultBaseUrl = "https://api.ukrainealarm.com/";

    public async Task<UkraineAlarmResult<AlertSnapshot>> GetAlertsAsync(string key, CancellationToken cancellationToken)
    {
        var baseUrl = configuration[ApiUrlSetting] ?? Environment.GetEnvironmentVariable(ApiUrlSetting) ?? DefaultBaseUrl;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), "api/v3/alerts"));
        request.Headers.TryAddWithoutValidation("Authorization", key);
        request.Headers.Accept.ParseAdd("application/json");

        HttpResponseMessage response;
        try
        {
            response = await httpClientFactory.CreateClient("UkraineAlarm").SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return UkraineAlarmResult<AlertSnapshot>.Fail(UkraineAlarmError.Unreachable);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's timeout, not the caller's cancellation.
            return UkraineAlarmResult<AlertSnapshot>.Fail(UkraineAlarmError.Unreachable);
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return UkraineAlarmResult<AlertSnapshot>.Fail(UkraineAlarmError.InvalidKey);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var retry = response.Headers.RetryAfter;
                var retryAfter = retry?.Delta ?? (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
                return UkraineAlarmResult<AlertSnapshot>.Fail(UkraineAlarmError.RateLimited, retryAfter);
            }
            if (!response.IsSuccessStatusCode)
                return UkraineAlarmResult<AlertSnapshot>.Fail(UkraineAlarmError.Unreachable);

            List<UkraineAlarmRegionAlerts>? regions;
            try
            {
                regions = await response.Content.ReadFromJsonAsync<List<UkraineAlarmRegionAlerts>>(JsonSerializerOptions.Web, cancellationToken);
            }
            catch (JsonException)
            {
                return UkraineAlarmResult<AlertSnapshot>.Fail(UkraineAlarmError.Malformed);
            }
            return regions is null
                ? UkraineAlarmResult<AlertSnapshot>.Fail(UkraineAlarmError.Malformed)
                : UkraineAlarmResult<AlertSnapshot>.Ok(ToSnapshot(regions));
        }
    }

    /// <summary>(region, alert type) -> the alert levels the API lists for it.</summary>
    private static AlertSnapshot ToSnapshot(List<UkraineAlarmRegionAlerts> regions)
    {
        var alerts = new Dictionary<(string RegionId, string AlertType), IReadOnlyList<string>>();
        foreach (var region in regions)
        {
            if (string.IsNullOrEmpty(region.RegionId)) continue;
            foreach (var alert in region.ActiveAlerts ?? [])
            {
                var levels = (alert.ActiveAlertLevels ?? [])
                    .Select(l => l.AlertLevel).OfType<string>().Where(l => l.Length > 0);
                var k = (region.RegionId, alert.Type ?? string.Empty);
                alerts[k] = alerts.TryGetValue(k, out var known) ? known.Concat(levels).ToList() : levels.ToList();
            }
        }
        return new AlertSnapshot(alerts);
    }
}
