using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Endpoints;

public static partial class DevicesEndpoints
{
    /// <summary>
    /// Hot-plug: re-enumerates the output and input devices, then realizes the zones against the new
    /// list (zones on a device that left go offline, zones on one that came back return).
    /// </summary>
    private static async Task<Results<Ok, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> RefreshDevices(
        AuthContext authContext,
        IAudioEngine audioEngine,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        try
        {
            var result = await audioEngine.RefreshDevicesAsync();
            await audioEngine.RealizeZonesAsync();
            logger.LogInformation(
                "Devices refreshed: outputs +{AddedOut}/-{RemovedOut}, inputs +{AddedIn}/-{RemovedIn}",
                result.AddedOutputDeviceIds.Count, result.RemovedOutputDeviceIds.Count,
                result.AddedInputDeviceIds.Count, result.RemovedInputDeviceIds.Count);
            return TypedResults.Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to refresh devices");
            return TypedResults.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to refresh devices");
        }
    }
}
