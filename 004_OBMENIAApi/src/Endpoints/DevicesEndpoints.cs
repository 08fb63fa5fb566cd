/*
 * Exposes audio output devices over HTTP under /api/devices, and holds a startup helper that
 * connects license checks to the audio managers. Most handlers first run the auth and admin gates.
 * They then read the current device list from the audio engine. When the router is the concrete
 * MatrixRouter, they merge in its per-device output state and open errors before building
 * DeviceDto results. Failures become ProblemDetails responses, and the read endpoints map an
 * InvalidOperationException from the engine to 400. WireLicenseGates has no route; it installs
 * delegates that query the license manager each time they are invoked.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Api.Services.DeviceRecovery;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Endpoints;

public static partial class DevicesEndpoints
{
    /// <summary>
    /// Registers every device route on one group, so all paths share the /api/devices prefix and
    /// the Devices OpenAPI tag. The Produces calls only describe responses in the API metadata; the
    /// status codes actually sent come from each handler's Results type.
    /// </summary>
    public static void MapDevicesEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/devices")
            .WithTags("Devices");

        // The response combines the devices the engine enumerates with disabled endpoints the
        // engine did not list; GetAllDevices does the merge.
        group.MapGet("", GetAllDevices)
            .WithName("GetAllDevices")
            .WithSummary("Get all available audio devices")
            .Produces<List<DeviceDto>>()
            .Produces(StatusCodes.Status403Forbidden)
            .Produces<ProblemDetails>(StatusCodes.Status500InternalServerError);

        // The guid route constraint means an id that does not parse as a GUID never reaches
        // GetDeviceById; routing treats it as an unmatched path.
        group.MapGet("/{id:guid}", GetDeviceById)
            .WithName("GetDeviceById")
            .WithSummary("Get a specific device by ID")
            .Produces<DeviceDto>()
            .Produces(StatusCodes.Status403Forbidden)
            .Produces<ProblemDetails>(StatusCodes.Status404NotFound)
            .Produces<ProblemDetails>(StatusCodes.Status500InternalServerError);

        group.MapPost("/refresh", RefreshDevices)
            .WithName("RefreshDevices")
            .WithSummary("Refresh audio devices (hot-plug support)")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces<ProblemDetails>(StatusCodes.Status500InternalServerError);

        // No 403 is documented here, and the handler behind it runs no auth or admin check.
        group.MapGet("/status", GetInitializationStatus)
            .WithName("GetInitializationStatus")
            .WithSummary("Check if audio engine is initialized")
            .Produces<InitializationStatusDto>()
            .Produces<ProblemDetails>(StatusCodes.Status500InternalServerError);

        // The handler needs the concrete MatrixRouter; with any other router implementation it
        // answers 500 with a Probe unavailable problem.
        group.MapPost("/probe", ProbeOutputDevices)
            .WithName("ProbeOutputDevices")
            .WithSummary("Diagnostic: probe BASS live state of every output device (WASAPI + ASIO)")
            .Produces<DeviceProbeResponse>()
            .Produces(StatusCodes.Status403Forbidden)
            .Produces<ProblemDetails>(StatusCodes.Status500InternalServerError);

        group.MapPut("{id:guid}/favorite", SetDeviceFavorite)
            .WithName("SetDeviceFavorite")
            .WithSummary("Toggle device favorite status")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        // The route stays mapped so callers get an explicit 410 ProblemDetails pointing at the
        // zones API, rather than an unmatched route.
        group.MapPut("{id:guid}/stereo-layout", SetDeviceStereoLayout)
            .WithName("SetDeviceStereoLayout")
            .WithSummary("DEPRECATED — replaced by user-defined zones (POST/PUT/DELETE /api/zones). Returns 410.")
            .Produces(StatusCodes.Status403Forbidden)
            .Produces<ProblemDetails>(StatusCodes.Status410Gone);
    }

    /// <summary>
    /// Wires the license-driven gates (zone cap, playback, loopback, AirPlay, SoundMachine) to the
    /// given <see cref="OBMENIA.Licensing.Services.LicenseManager"/>.
    /// </summary>
    internal static void WireLicenseGates(
        IAudioEngine audioEngine,
        IZoneManager zoneManager,
        IPlayerManager playerManager,
        IJingleManager jingleManager,
        OBMENIA.Licensing.Services.LicenseManager licenseManager)
    {
        // Zones: the BASS engine and the zone manager both read the licensed zone cap on demand.
        if (audioEngine is OBMENIA.Audio.Engine.BassAudioEngine livEngine)
        {
            // Only the BASS engine accepts a zone limit; with another engine type the cap is
            // enforced through the zone manager alone. The lambda calls MaxZones again on every
            // invocation, so a later license change alters the cap without rewiring.
            livEngine.SetZoneLimit(() => OBMENIA.Licensing.LicenseLimits.MaxZones(licenseManager));
        }
        zoneManager.SetZoneLimit(() => OBMENIA.Licensing.LicenseLimits.MaxZones(licenseManager));

        // Playback is gated on the license being operational.
        playerManager.SetPlaybackLicenseCheck(() => OBMENIA.Licensing.LicenseFeatures.IsOperational(licenseManager));
        // Player and jingle playback share the same operational check, so a license that is not
        // operational blocks both kinds of playback.
        jingleManager.SetPlaybackLicenseCheck(() => OBMENIA.Licensing.LicenseFeatures.IsOperational(licenseManager));

        // Feature-gated engine capabilities.
        playerManager.SetDeviceLoopbackLicenseCheck(
            () => OBMENIA.Licensing.LicenseFeatures.IsEnabled(licenseManager, OBMENIA.Licensing.LicenseFeature.DeviceLoopback));
        // AirPlay has two separate gates: this feature flag and the player count limit below. They
        // are independent delegates, and each one queries the license manager on its own.
        playerManager.SetAirPlayLicenseCheck(
            () => OBMENIA.Licensing.LicenseFeatures.IsEnabled(licenseManager, OBMENIA.Licensing.LicenseFeature.AirPlay));
        // AirPlay player count limit.
        playerManager.SetAirPlayLimit(() => OBMENIA.Licensing.LicenseLimits.MaxAirPlayPlayers(licenseManager));
        // SoundMachine player type.
        playerManager.SetSoundMachineLicenseCheck(
            () => OBMENIA.Licensing.LicenseFeatures.IsEnabled(licenseManager, OBMENIA.Licensing.LicenseFeature.SoundMachine));
        // Process loopback is a separate feature from device loopback above, and each is gated by
        // its own license flag.
        playerManager.SetProcessLoopbackLicenseCheck(
            () => OBMENIA.Licensing.LicenseFeatures.IsEnabled(licenseManager, OBMENIA.Licensing.LicenseFeature.ProcessLoopback));
    }
    
    /// <summary>
    /// Lists engine devices plus disabled output endpoints that the engine did not enumerate.
    /// Enumerated devices get full details and runtime output state. The extra endpoints get
    /// placeholder DTOs with zero channels and zero sample rate.
    /// </summary>
    private static async Task<Results<Ok<List<DeviceDto>>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> GetAllDevices(
        AuthContext authContext,
        IAudioEngine audioEngine,
        IMatrixRouter matrixRouter,
        AppSettings settings,
        ILogger<Program> logger)
    {
        // Authentication is checked before admin rights, so an anonymous caller receives 401
        // rather than 403.
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }

        try
        {
            // The matrix router's runtime output state per device; other IMatrixRouter
            // implementations have none, so every device is simply shown as not open.
            var outputStates = matrixRouter is MatrixRouter talker
                ? talker.GetDeviceOutputStates()
                : new Dictionary<Guid, MatrixRouter.DeviceOutputState>();

            // User-excluded device names and the recorded open error per device.
            var excluded = settings.ExcludedOutputDevices.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Open errors are keyed by device id and hold an integer code. A device without an
            // entry passes null to DeviceOutputStatus.For.
            var openErrors = matrixRouter is MatrixRouter erroring
                ? erroring.GetDeviceOpenErrors()
                : new Dictionary<Guid, int>();

            var devices = await audioEngine.GetDevicesAsync();
            // IsStereoLayout is true when any of the device's zones is stereo, so a device with no
            // zones reports false.
            var deviceDtos = devices.Select(d =>
            {
                // The nullable cast gives both branches one type. Null means the router holds no
                // runtime output state for this device; that leaves the output mode fields null
                // and passes false as the second argument to DeviceOutputStatus.For.
                var engineView = outputStates.TryGetValue(d.Id, out var s) ? (MatrixRouter.DeviceOutputState?)s : null;
                return new DeviceDto
                {
                    Id = d.Id,
                    Name = d.Name,
                    DeviceType = d.DeviceType,
                    ChannelCount = d.ChannelCount,
                    SampleRate = d.SampleRate,
                    IsActive = d.IsInitialized && d.IsEnabled, // Initialized and enabled by user
                    NativeId = d.NativeId,
                    DeviceNumber = d.DeviceNumber,
                    IsDefault = d.IsDefault,
                    IsInitialized = d.IsInitialized,
                    IsEnabled = d.IsEnabled,
                    IsLoopback = d.IsLoopback,
                    DefaultSampleRate = d.DefaultSampleRate,
                    MinBufferLength = d.MinBufferLength,
                    Latency = d.Latency,
                    DSVersion = d.DSVersion,
                    EAXEnabled = d.EAXEnabled,
                    IsCertified = d.IsCertified,
                    SupportsDirectSound = d.SupportsDirectSound,
                    IsFavorite = d.IsFavorite,
                    IsStereoLayout = d.Zones.Any(z => z.IsStereo),
                    IsExcluded = excluded.Contains(d.Name),
                    OutputMode = engineView?.Effective,
                    RequestedOutputMode = engineView?.Requested,
                    ExclusiveFallback = engineView?.ExclusiveFallback ?? false,
                    OutputStatus = DeviceOutputStatus.For(d, engineView is not null, openErrors.TryGetValue(d.Id, out var openError) ? openError : null)
                };
            }).ToList();

            // Include disabled output endpoints that are not among the enumerated devices.
            var openNames = deviceDtos.Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
            // Only endpoints that are disabled and whose name does not exactly match an enumerated
            // device are appended. Name matching here is case-sensitive (Ordinal), while the
            // exclusion check ignores case. So Speakers and speakers count as different names
            // here, yet both match an exclusion entry of SPEAKERS.
            var endpointInfos = await audioEngine.GetAvailableOutputEndpointsAsync();
            foreach (var endpoint in endpointInfos.Where(e => !e.IsEnabled && !openNames.Contains(e.Name)))
            {
                // These endpoints have no engine id, so one is derived from the text name|type.
                // For an endpoint named Speakers with device type T, the input is Speakers|T.
                deviceDtos.Add(new DeviceDto
                {
                    Id = OBMENIA.Core.Utils.GuidHelper.Create($"{endpoint.Name}|{endpoint.DeviceType}"),
                    Name = endpoint.Name,
                    DeviceType = endpoint.DeviceType,
                    ChannelCount = 0,
                    SampleRate = 0,
                    IsActive = false,
                    IsInitialized = false,
                    IsEnabled = false,
                    IsExcluded = excluded.Contains(endpoint.Name)
                });
            }

            // The list holds the enumerated devices first, then the appended disabled endpoints,
            // each group in the order its source returned them.
            return TypedResults.Ok(deviceDtos);
        }
        catch (InvalidOperationException ex)
        {
            // The specific catch comes before the general one. An InvalidOperationException from
            // the engine is treated as not yet started and returned as 400 with a retry hint.
            // Every other exception becomes a 500 carrying its message.
            logger.LogError(ex, "Audio engine not initialized");
            return TypedResults.Problem(
                detail: "The audio engine has not started yet. Try again in a moment; if this persists, restart OBMENIA.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "Audio engine not initialized"
            );
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get devices");
            return TypedResults.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to get devices"
            );
        }
    }
    
    /// <summary>
    /// Builds the same DTO as the list view, but for one enumerated device. Disabled endpoints
    /// added by GetAllDevices are not found here, because only GetDevicesAsync is searched.
    /// IsExcluded is not set, so it keeps the DTO's default.
    /// </summary>
    private static async Task<Results<Ok<DeviceDto>, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> GetDeviceById(
        Guid id,
        AuthContext authContext,
        IAudioEngine audioEngine,
        IMatrixRouter matrixRouter,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        try
        {
            var devices = await audioEngine.GetDevicesAsync();
            // Linear search over the engine's current list; the first device with a matching id
            // wins.
            var device = devices.FirstOrDefault(d => d.Id == id);

            if (device is null)
            {
                return TypedResults.NotFound();
            }

            // Both router lookups are guarded by a type test. With any other IMatrixRouter
            // implementation, the output state and the open error are both null.
            var engineView = matrixRouter is MatrixRouter talker && talker.GetDeviceOutputStates().TryGetValue(device.Id, out var s)
                ? (MatrixRouter.DeviceOutputState?)s
                : null;
            var deviceDto = new DeviceDto
            {
                Id = device.Id,
                Name = device.Name,
                DeviceType = device.DeviceType,
                ChannelCount = device.ChannelCount,
                SampleRate = device.SampleRate,
                IsActive = device.IsInitialized && device.IsEnabled, // Initialized and enabled by user
                NativeId = device.NativeId,
                DeviceNumber = device.DeviceNumber,
                IsDefault = device.IsDefault,
                IsInitialized = device.IsInitialized,
                IsEnabled = device.IsEnabled,
                IsLoopback = device.IsLoopback,
                DefaultSampleRate = device.DefaultSampleRate,
                MinBufferLength = device.MinBufferLength,
                Latency = device.Latency,
                DSVersion = device.DSVersion,
                EAXEnabled = device.EAXEnabled,
                IsCertified = device.IsCertified,
                SupportsDirectSound = device.SupportsDirectSound,
                IsFavorite = device.IsFavorite,
                IsStereoLayout = device.Zones.Any(z => z.IsStereo),
                OutputMode = engineView?.Effective,
                RequestedOutputMode = engineView?.Requested,
                ExclusiveFallback = engineView?.ExclusiveFallback ?? false,
                OutputStatus = DeviceOutputStatus.For(device, engineView is not null, matrixRouter is MatrixRouter erroring && erroring.GetDeviceOpenErrors().TryGetValue(device.Id, out var openError) ? openError : null)
            };

            return TypedResults.Ok(deviceDto);
        }
        catch (InvalidOperationException ex)
        {
            logger.LogError(ex, "Audio engine not initialized");
            return TypedResults.Problem(
                detail: "The audio engine has not started yet. Try again in a moment; if this persists, restart OBMENIA.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "Audio engine not initialized"
            );
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get device");
            return TypedResults.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to get device"
            );
        }
    }
    
    /// <summary>
    /// Unlike the other handlers it runs no auth or admin gate, so any caller gets back only the
    /// engine's IsInitialized flag. It is synchronous because it reads a single property.
    /// </summary>
    private static Results<Ok<InitializationStatusDto>, ProblemHttpResult> GetInitializationStatus(
        IAudioEngine audioEngine,
        ILogger<Program> logger)
    {
        try
        {
            var status = new InitializationStatusDto
            {
                IsInitialized = audioEngine.IsInitialized
            };

            logger.LogDebug("Audio engine initialization status: {IsInitialized}", status.IsInitialized);
            return TypedResults.Ok(status);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get initialization status");
            return TypedResults.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to get initialization status"
            );
        }
    }

    /// <summary>
    /// Diagnostic: runs <see cref="MatrixRouter.ProbeOutputDevices"/> for the current devices,
    /// logs each probe as a <c>[Probe]</c> warning and returns the full probe.
    /// </summary>
    private static async Task<Results<Ok<DeviceProbeResponse>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> ProbeOutputDevices(
        AuthContext authContext,
        IAudioEngine audioEngine,
        IMatrixRouter matrixRouter,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        try
        {
            var devices = await audioEngine.GetDevicesAsync();
            // Devices are fetched before the router type test, so a non-MatrixRouter still runs
            // the device query before the 500 is returned.
            if (matrixRouter is not MatrixRouter router)
            {
                return TypedResults.Problem(
                    detail: "Matrix router does not expose the probe API (unexpected implementation type).",
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "Probe unavailable");
            }

            var probes = router.ProbeOutputDevices(devices);
            foreach (var probe in probes)
            {
                // Each probe is written at warning level with a [Probe] prefix, so results still
                // appear in logs when informational output is filtered out.
                logger.LogWarning("[Probe] {Probe}", DeviceProbeLog.Format(probe));
            }

            // The DTO is positional, so the arguments must stay in the same order as its
            // constructor parameters. Swapping two fields of the same type would still compile but
            // would mislabel the values.
            var dtos = probes.Select(p => new OutputDeviceProbeDto(
                p.DeviceId, p.DeviceName, p.DeviceType, p.NativeDeviceId, p.ChannelCount, p.EngineSampleRate,
                p.WasapiIsStarted, p.WasapiIsEnabled, p.WasapiIsInitialized, p.WasapiIsDefault, p.WasapiIsLoopback,
                p.WasapiMixFreq, p.WasapiMixChans, p.WasapiBufferLength, p.WasapiCallbackAgeMs,
                p.AsioInfoOk, p.AsioInputChannelCount, p.AsioOutputChannelCount, p.AsioBufferGranularity,
                p.AsioMinBufferLength, p.AsioMaxBufferLength, p.AsioPreferredBufferLength, p.AsioRate,
                p.AsioCpuPercent, p.AsioActiveOutputChannels, p.BassLastErrorCode, p.ProbeError)).ToList();

            // The response is stamped with the UTC time at which it was assembled, after all
            // probes have run.
            return TypedResults.Ok(new DeviceProbeResponse(DateTime.UtcNow, dtos));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to probe output devices");
            return TypedResults.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Probe failed");
        }
    }
    
    /// <summary>
    /// PUT /api/devices/{id}/favorite — sets the favorite flag on the loaded device.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetDeviceFavorite(
        Guid id,
        SetFavoriteRequest request,
        AuthContext authContext,
        IAudioEngine audioEngine,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        try
        {
            var devices = await audioEngine.GetDevicesAsync();
            var device = devices.FirstOrDefault(d => d.Id == id);
            if (device is null)
            {
                return TypedResults.NotFound();
            }

            // The flag is set on the device object returned by the engine's list, and this handler
            // makes no further save call.
            device.IsFavorite = request.IsFavorite;
            logger.LogInformation("Set device {DeviceId} favorite to {IsFavorite}", id, request.IsFavorite);
            return TypedResults.NoContent();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set device favorite for device {DeviceId}", id);
            // Unlike the read handlers, this one logs and rethrows errors instead of turning them
            // into a ProblemDetails. The response is left to the host's exception handling.
            throw;
        }
    }

    /// <summary>
    /// PUT /api/devices/{id}/stereo-layout — DEPRECATED. Per-device stereo layout has been
    /// replaced by user-defined zones (POST /api/zones). Returns 410 Gone.
    /// </summary>
    private static Results<JsonHttpResult<Microsoft.AspNetCore.Mvc.ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult> SetDeviceStereoLayout(
        Guid id,
        SetStereoLayoutRequest request,
        AuthContext authContext,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // The id is used only in this log message and the request body is ignored, so every
        // authorized admin call gets the same response.
        logger.LogWarning("Deprecated endpoint PUT /api/devices/{Id}/stereo-layout called; use /api/zones instead", id);
        // Serialized with the ApiJsonContext type info for ProblemDetails. The 410 is set both in
        // the body's Status field and on the HTTP response.
        return TypedResults.Json(
            new Microsoft.AspNetCore.Mvc.ProblemDetails
            {
                Title = "Endpoint removed",
                Detail = "Per-device stereo layout is no longer supported. Create mono and/or stereo zones individually via the zone management API (POST/PUT/DELETE /api/zones).",
                Status = StatusCodes.Status410Gone
            },
            Serialization.ApiJsonContext.Default.ProblemDetails,
            statusCode: StatusCodes.Status410Gone);
    }
}
