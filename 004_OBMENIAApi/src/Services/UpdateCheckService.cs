/*
 * Runs as a hosted background loop that fetches a JSON update manifest, compares its version with
 * the entry assembly's version, and publishes the result to the shared UpdateState singleton.
 * After a short startup delay it checks once, then waits up to 12 hours in 5-second steps. During
 * the wait it watches UpdateState.ForceCheckRequested so other code can trigger an early check.
 * Network failures leave the last published result in place.
 */
using System.Net.Http.Json;
using System.Reflection;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Serialization;

namespace OBMENIA.Api.Services;

/// <summary>
/// Periodically checks the OBMENIA update server for new versions.
/// Compares the remote version against the running assembly version.
/// </summary>
public sealed class UpdateCheckService : BackgroundService
{
    private static readonly Uri ManifestUrl = new("https://updates.example/update.json");
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(15);

    private readonly UpdateState _updateState;
    private readonly ILogger<UpdateCheckService> _logger;
    private readonly Uri _manifestUrl;

    /// <summary>
    /// A malformed UpdateManifestUrl makes the Uri constructor throw here, so the service fails at
    /// construction rather than during a check.
    /// </summary>
    public UpdateCheckService(UpdateState updateState, ILogger<UpdateCheckService> logger, OBMENIA.Core.Domain.Entities.AppSettings settings)
    {
        // AppSettings.UpdateManifestUrl replaces the built-in manifest address.
        _manifestUrl = settings.UpdateManifestUrl is { Length: > 0 } url ? new Uri(url) : ManifestUrl;
        _updateState = updateState;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[Update] Update checker started — checking every {Hours}h", CheckInterval.TotalHours);

        // Initial delay to let the server fully start
        await Task.Delay(StartupDelay, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            await CheckForUpdateAsync(stoppingToken);

            // Wait between checks, but check for cancellation every 5 seconds
            var elapsed = TimeSpan.Zero;
            while (elapsed < CheckInterval && !stoppingToken.IsCancellationRequested)
            {
                // The flag is cleared before breaking, so one request causes exactly one extra
                // check; it is read outside UpdateState's lock.
                if (_updateState.ForceCheckRequested)
                {
                    _updateState.ForceCheckRequested = false;
                    break;
                }

                // Polling in 5-second steps means a forced check starts within about 5 seconds,
                // and a full interval is 8640 steps.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                elapsed += TimeSpan.FromSeconds(5);
            }
        }

        _logger.LogInformation("[Update] Update checker stopped");
    }

    private async Task CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The 15-second timeout surfaces as TaskCanceledException, which the first catch
            // handles.
            using var httpClient = new HttpClient { Timeout = HttpTimeout };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA-UpdateChecker/1.0");

            var manifest = await httpClient.GetFromJsonAsync(
                _manifestUrl,
                ApiJsonContext.Default.UpdateManifest,
                cancellationToken);

            // A null or versionless manifest still calls Update, which clears the stored manifest
            // and availability and stamps LastChecked.
            if (manifest is null || string.IsNullOrEmpty(manifest.Version))
            {
                _logger.LogWarning("[Update] Received empty or invalid manifest");
                _updateState.Update(null, false);
                return;
            }

            var currentVersion = GetCurrentVersion();
            var isNewer = IsNewerVersion(manifest.Version, currentVersion);

            // The manifest is stored even when it is not newer, so callers can show the remote
            // version either way.
            _updateState.Update(manifest, isNewer);

            if (isNewer)
            {
                _logger.LogInformation(
                    "[Update] New version available: {NewVersion} (current: {CurrentVersion})",
                    manifest.Version,
                    currentVersion);
            }
            else
            {
                _logger.LogDebug(
                    "[Update] Up to date (current: {CurrentVersion}, remote: {RemoteVersion})",
                    currentVersion,
                    manifest.Version);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Unreachable servers, timeouts and shutdown cancellation skip Update entirely, so the
            // previous result and LastChecked remain.
            _logger.LogDebug("[Update] Could not reach update server: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Update] Unexpected error during update check");
        }
    }

    internal static string GetCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        return assembly?.GetName().Version?.ToString(4) ?? "0.0.0.0";
    }

    internal static bool IsNewerVersion(string remoteVersion, string currentVersion)
    {
        if (!System.Version.TryParse(remoteVersion, out var remote))
            return false;

        if (!System.Version.TryParse(currentVersion, out var current))
            return false;

        return remote > current;
    }
}
