/*
 * Exposes the application's update status and installer download as HTTP endpoints grouped under
 * one route prefix. The two read endpoints turn the shared UpdateState into an UpdateCheckResponse
 * snapshot through BuildResponse, and the check endpoint also sets a request flag on that state.
 * The download endpoint checks the caller's rights and that a manifest with a URL exists. It then
 * clears older installers, streams the new one to a version-named file under local app data and
 * launches it. Failures during that work become a 500 problem response.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Maps REST endpoints for checking and downloading application updates.
/// </summary>
public static class UpdateEndpoints
{
    /// <summary>
    /// Registers the update-related API routes (<c>/api/system/update/*</c>).
    /// </summary>
    public static void MapUpdateEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix, so the empty path on the GET maps to the
        // prefix itself.
        var group = app.MapGroup("/api/system/update")
            .WithTags("Update");

        group.MapGet("", GetUpdateInfo)
            .WithName("GetUpdateInfo")
            .WithSummary("Get current update status")
            .Produces<UpdateCheckResponse>(StatusCodes.Status200OK);

        group.MapPost("/check", ForceCheck)
            .WithName("ForceUpdateCheck")
            .WithSummary("Force an immediate update check")
            .Produces<UpdateCheckResponse>(StatusCodes.Status200OK);

        group.MapPost("/download", DownloadAndInstall)
            .WithName("DownloadAndInstallUpdate")
            .WithSummary("Download the latest installer and launch it")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status500InternalServerError);
    }

    /// <summary>
    /// Creates an <see cref="HttpClient"/> configured for downloading update
    /// assets.
    /// </summary>
    internal static HttpClient CreateDownloadClient(string appVersion)
    {
        // The caller owns the returned client; DownloadAndInstall disposes it with a using
        // declaration after one request.
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
        // The user agent carries the running version, for example "OBMENIA-Updater/1.2.3".
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"OBMENIA-Updater/{appVersion}");

        return client;
    }

    private static Ok<UpdateCheckResponse> GetUpdateInfo(UpdateState updateState)
    {
        var response = BuildResponse(updateState);
        return TypedResults.Ok(response);
    }

    private static Ok<UpdateCheckResponse> ForceCheck(UpdateState updateState)
    {
        // Only the flag is set here and no check runs in this method, so the response built right
        // after reflects the state before any new check.
        updateState.ForceCheckRequested = true;
        var response = BuildResponse(updateState);
        return TypedResults.Ok(response);
    }

    private static async Task<IResult> DownloadAndInstall(
        UpdateState updateState,
        AuthContext authContext,
        ILogger<Program> logger)
    {
        // Downloading and launching an installer changes the machine, so only an admin may.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        // Each failed requirement returns at once, so nothing below runs for an unauthorised or
        // non-admin caller.
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Both conditions are required because the manifest supplies the URL and version used
        // below.
        if (!updateState.IsUpdateAvailable || updateState.LatestManifest is null)
        {
            return TypedResults.BadRequest("No update available.");
        }

        var downloadUrl = updateState.LatestManifest.DownloadUrl;
        if (string.IsNullOrEmpty(downloadUrl))
        {
            return TypedResults.BadRequest("No download URL in update manifest.");
        }

        try
        {
            // This resolves to an OBMENIA\Updates folder under the user's local application data;
            // CreateDirectory does nothing if it already exists.
            var updatesDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBMENIA",
                "Updates");
            Directory.CreateDirectory(updatesDir);

            // Clean up any previous installers to prevent unbounded growth from
            // repeated downloads during a single app session.
            foreach (var oldFile in Directory.EnumerateFiles(updatesDir, "OBMENIA-Setup-*.exe"))
            {
                // A file that can't be deleted is left in place so it doesn't abort the new
                // download.
                try { File.Delete(oldFile); } catch { /* in-use or locked — safe to skip */ }
            }

            // For a manifest version "2.0.1" this gives "OBMENIA-Setup-2.0.1.exe", which matches
            // the cleanup pattern above, so the next download removes it.
            var fileName = $"OBMENIA-Setup-{updateState.LatestManifest.Version}.exe";
            var filePath = Path.Combine(updatesDir, fileName);

            logger.LogInformation(
                "[Update] Downloading installer from {Url} to {Path}",
                downloadUrl, filePath);

            using var httpClient = CreateDownloadClient(UpdateCheckService.GetCurrentVersion());
            // ResponseHeadersRead returns once headers arrive, letting the body stream to disk
            // instead of being buffered in memory first.
            using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws here and is reported by the catch block as a 500.
            response.EnsureSuccessStatusCode();

            // FileMode.Create overwrites any same-named file, and the inner block closes the file
            // before the installer is launched from it.
            await using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await using var downloadStream = await response.Content.ReadAsStreamAsync();
                await downloadStream.CopyToAsync(fs);
            }

            logger.LogInformation("[Update] Download complete. Launching installer: {Path}", filePath);

            // Shell execution lets the OS run the .exe; the request returns as soon as the process
            // starts, without waiting for it.
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });

            return TypedResults.Ok();
        }
        catch (Exception ex)
        {
            // This catches failures from directory setup, the HTTP request, the file write or the
            // launch, and the exception message is passed into the problem detail.
            logger.LogError(ex, "[Update] Failed to download or launch installer");
            return TypedResults.Problem(
                "Failed to download or launch installer: " + ex.Message,
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static UpdateCheckResponse BuildResponse(UpdateState updateState)
    {
        // With no manifest, the version, URL, changelog and release-date fields all come out null
        // while the availability flag and current version are still filled.
        var manifest = updateState.LatestManifest;

        // LastChecked uses the "o" round-trip format, an ISO 8601 timestamp, or stays null if no
        // check has been recorded.
        return new UpdateCheckResponse
        {
            IsUpdateAvailable = updateState.IsUpdateAvailable,
            LatestVersion = manifest?.Version,
            DownloadUrl = manifest?.DownloadUrl,
            Changelog = manifest?.Changelog,
            ReleaseDate = manifest?.ReleaseDate,
            CurrentVersion = UpdateCheckService.GetCurrentVersion(),
            LastChecked = updateState.LastChecked?.ToString("o")
        };
    }
}
