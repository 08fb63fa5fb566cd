/*
 * Exposes two admin-only HTTP endpoints under /api/input-devices: one lists the audio engine's
 * input devices as response objects, the other sets one device's favorite flag by id. Both
 * handlers check authentication first and admin rights second, before touching the engine. Devices
 * are fetched from the engine on every request, and nothing is cached here.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Input device (microphone/line-in) endpoints.
/// </summary>
public static class InputDevicesEndpoints
{
    public static void MapInputDevicesEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/input-devices")
            .WithTags("Input Devices");

        group.MapGet("", GetAllInputDevices)
            .WithName("GetAllInputDevices")
            .WithSummary("Get all audio input devices")
            .Produces<InputDeviceResponse[]>(200)
            .Produces(403);

        // The guid route constraint means an id that is not a GUID never matches this route, so it
        // never reaches the handler.
        group.MapPut("{id:guid}/favorite", SetInputDeviceFavorite)
            .WithName("SetInputDeviceFavorite")
            .WithSummary("Toggle input device favorite status")
            .Produces(204)
            .Produces(403)
            .Produces(404);
    }

    private static async Task<Results<Ok<InputDeviceResponse[]>, UnauthorizedHttpResult, StatusCodeHttpResult>> GetAllInputDevices(
        AuthContext authContext,
        IAudioEngine audioEngine,
        CancellationToken ct)
    {
        // The authentication check comes before the admin check, so an anonymous caller gets 401
        // rather than 403.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        var inputDevices = await audioEngine.GetInputDevicesAsync(ct);
        // The device type enum becomes its name string, and the collections are copied into new
        // arrays for the response.
        var devices = inputDevices.Select(d => new InputDeviceResponse
        {
            Id = d.Id,
            Name = d.Name,
            DeviceType = d.DeviceType.ToString(),
            ChannelCount = d.ChannelCount,
            SourceChannelIndex = d.SourceChannelIndex,
            SampleRate = d.SampleRate,
            IsEnabled = d.IsEnabled,
            IsLoopback = d.IsLoopback,
            PlayerIds = d.PlayerIds.ToArray(),
            IsFavorite = d.IsFavorite,
            ChannelNames = d.ChannelNames.ToArray(),
        }).ToArray();

        return TypedResults.Ok(devices);
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetInputDeviceFavorite(
        Guid id,
        SetFavoriteRequest request,
        AuthContext authContext,
        IAudioEngine audioEngine,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        try
        {
            // Passes CancellationToken.None, so the lookup is not cancelled if the client
            // disconnects.
            var devices = await audioEngine.GetInputDevicesAsync(CancellationToken.None);
            var device = devices.FirstOrDefault(d => d.Id == id);
            if (device is null) return TypedResults.NotFound();

            // The flag is set on the first device object returned by the engine whose id matches.
            device.IsFavorite = request.IsFavorite;
            logger.LogInformation(
                "Set input device {DeviceId} favorite to {IsFavorite}",
                id, request.IsFavorite);

            return TypedResults.NoContent();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set input device favorite for device {DeviceId}", id);
            // Rethrows after logging, so the exception still propagates to the caller instead of
            // becoming a typed result.
            throw;
        }
    }
}
