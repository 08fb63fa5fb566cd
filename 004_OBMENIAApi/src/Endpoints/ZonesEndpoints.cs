/*
 * Exposes the zone REST API as ASP.NET Core minimal-API routes under /api/zones and turns each
 * request into calls on the zone manager, audio engine, matrix router, player manager and device
 * reassigner. Each handler first checks the caller through AuthContext: a failed sign-in check
 * gives 401, and a failed admin or per-zone check gives 403. The work then runs inside try/catch
 * blocks. Most handlers map InvalidOperationException to a 400 or 404 and other exceptions to a
 * 500 problem, while RenameZone and SetZoneFavorite rethrow unexpected ones. Domain zones leave
 * through ToDto, which also derives the decibel volume, stream state text and listen URLs, and the
 * create form and bulk creation share ComputeFreeChannels.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Utils;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Holds only static members, so no state survives between requests; everything a handler needs
/// arrives as an injected parameter.
/// </summary>
public static class ZonesEndpoints
{
    /// <summary>
    /// Extension called on the app's route builder; the name, summary and Produces entries on each
    /// route only feed endpoint metadata for OpenAPI and do not limit what a handler can actually
    /// return.
    /// </summary>
    public static void MapZonesEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this group, so "" is /api/zones itself, and the shared
        // "Zones" tag groups them in generated docs.
        var group = app.MapGroup("/api/zones").WithTags("Zones");

        group.MapGet("", GetAllZones)
            .WithName("GetAllZones")
            .WithSummary("Get all zones from all devices")
            .Produces<List<ZoneDto>>(200)
            .Produces<ProblemDetails>(500);

        // The guid constraint keeps literal segments such as "available-channels" or
        // "suggest-stream-port" from being read as an id; a non-guid segment just fails to match
        // this route.
        group.MapGet("{id:guid}", GetZoneById)
            .WithName("GetZoneById")
            .WithSummary("Get a specific zone by ID")
            .Produces<ZoneDto>(200)
            .Produces(403)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        group.MapGet("device/{deviceId:guid}", GetZonesByDevice)
            .WithName("GetZonesByDevice")
            .WithSummary("Get all zones for a specific device")
            .Produces<List<ZoneDto>>(200)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        // The handler's deviceId is not in the route template, so minimal APIs bind it from the
        // query string, as in available-channels?deviceId=<guid>.
        group.MapGet("available-channels", GetAvailableChannels)
            .WithName("GetAvailableChannels")
            .WithSummary("Get free/used channels for a device to drive the create-zone form")
            .Produces<AvailableChannelsResponse>(200)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        group.MapPost("", CreateZone)
            .WithName("CreateZone")
            .WithSummary("Create a user-defined zone (device, channel, mono/stereo)")
            .Produces<ZoneDto>(201)
            .Produces<ProblemDetails>(400)
            .Produces(403)
            .Produces<ProblemDetails>(500);

        // One layout per call: the request's IsStereo picks a mono zone per free channel or a
        // stereo zone per free even-aligned pair.
        group.MapPost("bulk", CreateZonesBulk)
            .WithName("CreateZonesBulk")
            .WithSummary("Create zones for every free channel of a device (mono per channel or stereo per pair)")
            .Produces<BulkCreateZonesResponse>(200)
            .Produces<ProblemDetails>(400)
            .Produces(403)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        group.MapPut("{id:guid}", UpdateZone)
            .WithName("UpdateZone")
            .WithSummary("Edit a zone's device, channel, layout, or name")
            .Produces<ZoneDto>(200)
            .Produces(403)
            .Produces(404)
            .Produces<ProblemDetails>(400)
            .Produces<ProblemDetails>(500);

        group.MapDelete("{id:guid}", DeleteZone)
            .WithName("DeleteZone")
            .WithSummary("Delete a zone and detach it from all players")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces<ProblemDetails>(500);

        group.MapPut("{id:guid}/name", RenameZone)
            .WithName("RenameZone")
            .WithSummary("Rename a zone")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(400);

        // The body must carry exactly one of volume or volumeDb; TryResolveVolume turns both or
        // neither into a 400.
        group.MapPut("{id:guid}/volume", SetZoneVolume)
            .WithName("SetZoneVolume")
            .WithSummary("Set volume for a specific zone (fader position via 'volume', or decibels via 'volumeDb')")
            .Produces(200)
            .Produces<ProblemDetails>(400)
            .Produces(403)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        group.MapPut("{id:guid}/mute", SetZoneMute)
            .WithName("SetZoneMute")
            .WithSummary("Set mute state for a specific zone")
            .Produces(200)
            .Produces(403)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        group.MapPut("{id:guid}/equalizer", SetZoneEqualizer)
            .WithName("SetZoneEqualizer")
            .WithSummary("Set equalizer settings for a specific zone")
            .Produces(200)
            .Produces(403)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        group.MapPut("{id:guid}/compressor", SetZoneCompressor)
            .WithName("SetZoneCompressor")
            .WithSummary("Set compressor settings for a specific zone")
            .Produces(200)
            .Produces(403)
            .Produces<ProblemDetails>(404)
            .Produces<ProblemDetails>(500);

        // The body carries the favorite value to set, so repeating the same request leaves the
        // same state.
        group.MapPut("{id:guid}/favorite", SetZoneFavorite)
            .WithName("SetZoneFavorite")
            .WithSummary("Toggle zone favorite status")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        // Stream zones only; device zones are edited through the PUT on {id} above, which in turn
        // refuses stream zones.
        group.MapPut("{id:guid}/stream-settings", SetStreamSettings)
            .WithName("SetZoneStreamSettings")
            .WithSummary("Updates a stream zone's broadcast settings (rebuilds the encoder chain)")
            .Produces<ZoneDto>(200)
            .Produces<ProblemDetails>(400)
            .Produces(403)
            .Produces(404)
            .Produces<ProblemDetails>(500);

        group.MapGet("suggest-stream-port", SuggestStreamPort)
            .WithName("SuggestStreamPort")
            .WithSummary("Suggests the next free built-in-server port for a new stream zone")
            .Produces<SuggestStreamPortResponse>(200);

        // Admin-only, like the consume and reassign routes below.
        group.MapGet("offline-devices", GetOfflineDevices)
            .WithName("GetOfflineDevices")
            .WithSummary("Devices that are not connected, with their zones and a suggested replacement device")
            .Produces<List<OfflineDeviceGroupDto>>(200)
            .Produces(403);

        // A POST rather than a GET because the call changes server state by using up the
        // reassigner's startup snapshot.
        group.MapPost("offline-devices/consume-startup", ConsumeStartupOfflineDevices)
            .WithName("ConsumeStartupOfflineDevices")
            .WithSummary("Offline devices for the after-startup prompt — returned to the first caller after the app starts, empty afterwards")
            .Produces<List<OfflineDeviceGroupDto>>(200)
            .Produces(403);

        group.MapPost("reassign-device", ReassignDevice)
            .WithName("ReassignDevice")
            .WithSummary("Move every zone on a missing device to a present device (keeps channels, settings and routes)")
            .Produces<ReassignDeviceResponse>(200)
            .Produces<ProblemDetails>(400)
            .Produces(403);
    }

    /// <summary>
    /// GET /api/zones/offline-devices — lists devices that are not connected, the zones on them, and a
    /// suggested present device per group.
    /// </summary>
    internal static async Task<Results<Ok<List<OfflineDeviceGroupDto>>, UnauthorizedHttpResult, StatusCodeHttpResult>> GetOfflineDevices(
        AuthContext authContext,
        ZoneDeviceReassigner reassigner)
    {
        // A true result from RequireAuth or RequireAdmin ends the request; checking sign-in first
        // means an anonymous caller sees 401, never 403.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        // Grouping, zone lists and the suggested replacement all come from the reassigner; this
        // handler only reshapes them through ToDtos.
        var groups = await reassigner.GetOfflineDevicesAsync();
        return TypedResults.Ok(ToDtos(groups));
    }

    /// <summary>
    /// POST /api/zones/offline-devices/consume-startup — the one-time startup read: returns the offline-device
    /// snapshot to the first caller after the app started, so later callers get an empty list.
    /// </summary>
    internal static async Task<Results<Ok<List<OfflineDeviceGroupDto>>, UnauthorizedHttpResult, StatusCodeHttpResult>> ConsumeStartupOfflineDevices(
        AuthContext authContext,
        ZoneDeviceReassigner reassigner)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        var groups = await reassigner.ConsumeStartupOfflineDevicesAsync();
        return TypedResults.Ok(ToDtos(groups));
    }

    /// <summary>
    /// Flattens each offline group to its device key, the minimal zone fields and the suggested
    /// device's id and name; both suggestion fields are null when the group has no suggested
    /// device.
    /// </summary>
    private static List<OfflineDeviceGroupDto> ToDtos(IReadOnlyList<OfflineDeviceGroup> groups) =>
        groups.Select(g => new OfflineDeviceGroupDto
        {
            DeviceKey = g.DeviceKey,
            Zones = g.Zones.Select(z => new OfflineZoneDto
            {
                Id = z.Id, Name = z.Name, ChannelIndex = z.ChannelIndex, IsStereo = z.IsStereo,
            }).ToList(),
            SuggestedDeviceId = g.Suggested?.Id,
            SuggestedDeviceName = g.Suggested?.Name,
        }).ToList();

    /// <summary>
    /// POST /api/zones/reassign-device — reassigns every zone on a missing device to a present device.
    /// Reassignment failures come back as a 400 ProblemDetails; per-zone skips are in the 200 response's
    /// Skipped list.
    /// </summary>
    internal static async Task<Results<Ok<ReassignDeviceResponse>, BadRequest<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult>> ReassignDevice(
        ReassignDeviceRequest request,
        AuthContext authContext,
        ZoneDeviceReassigner reassigner)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        try
        {
            // Only InvalidOperationException is turned into a 400 here; any other exception from
            // the reassigner is not caught and propagates out of the handler.
            var result = await reassigner.ReassignAsync(request.FromDeviceKey, request.ToDeviceId);
            // Moved is copied as given, while each skipped zone is reduced to its name and reason.
            return TypedResults.Ok(new ReassignDeviceResponse
            {
                Moved = result.Moved.ToList(),
                Skipped = result.Skipped.Select(z => new SkippedZoneDto { Name = z.Name, Reason = z.Reason }).ToList(),
            });
        }
        catch (InvalidOperationException ex)
        {
            // The title is fixed; the detail carries the reassigner's message, so the caller sees
            // why the move was refused.
            return TypedResults.BadRequest(new ProblemDetails
            {
                Title = "Cannot move zones",
                Detail = ex.Message,
                Status = 400
            });
        }
    }

    /// <summary>
    /// Lists every zone the caller may see; there is no 403 path, so a caller with narrow rights
    /// gets a shorter, possibly empty, list instead.
    /// </summary>
    private static async Task<Results<Ok<List<ZoneDto>>, UnauthorizedHttpResult, ProblemHttpResult>> GetAllZones(
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        try
        {
            var zones = await zoneManager.GetAllAsync();
            // FilterZones narrows the list to the zones this caller may access, keyed by each
            // zone's Id.
            var visible = authContext.FilterZones(zones, z => z.Id);
            var list = visible.Select(ToDto).ToList();
            return TypedResults.Ok(list);
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException is treated as the audio engine not having started and
            // is reported as a 400 with a retry hint rather than a 500.
            logger.LogError(ex, "Audio engine not initialized");
            return TypedResults.Problem("The audio engine has not started yet. Try again in a moment; if this persists, restart OBMENIA.", statusCode: 400, title: "Audio engine not initialized");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get zones");
            // Every other failure becomes a 500 whose detail is the raw exception message.
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to get zones");
        }
    }

    private static async Task<Results<Ok<ZoneDto>, NotFound<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> GetZoneById(
        Guid id,
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        // Access is checked by id before the lookup, so a forbidden id gets 403 even when no such
        // zone exists.
        if (!authContext.CanAccessZone(id)) return TypedResults.StatusCode(403);

        try
        {
            var zone = await zoneManager.GetByIdAsync(id);
            // A null lookup becomes a 404 ProblemDetails; a found zone goes through the shared
            // ToDto mapping.
            return zone == null
                ? TypedResults.NotFound(new ProblemDetails
                {
                    Title = "Zone not found",
                    Detail = $"Zone with ID {id} was not found",
                    Status = 404
                })
                : TypedResults.Ok(ToDto(zone));
        }
        catch (InvalidOperationException ex)
        {
            logger.LogError(ex, "Audio engine not initialized");
            return TypedResults.Problem("The audio engine has not started yet. Try again in a moment; if this persists, restart OBMENIA.", statusCode: 400, title: "Audio engine not initialized");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get zone");
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to get zone");
        }
    }

    /// <summary>
    /// Reads zones from the device list the audio engine reports rather than from stored
    /// definitions, so an id not in that list gives 404.
    /// </summary>
    private static async Task<Results<Ok<List<ZoneDto>>, NotFound<ProblemDetails>, UnauthorizedHttpResult, ProblemHttpResult>> GetZonesByDevice(
        Guid deviceId,
        AuthContext authContext,
        IAudioEngine audioEngine,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        try
        {
            var devices = await audioEngine.GetDevicesAsync();
            var device = devices.FirstOrDefault(d => d.Id == deviceId);
            if (device == null)
                return TypedResults.NotFound(new ProblemDetails
                {
                    Title = "Device not found",
                    Detail = $"Device with ID {deviceId} was not found",
                    Status = 404
                });

            // Applies the same visibility filter as GetAllZones, here to the device's own zone
            // list.
            var visible = authContext.FilterZones(device.Zones, z => z.Id);
            var list = visible.Select(ToDto).ToList();
            return TypedResults.Ok(list);
        }
        catch (InvalidOperationException ex)
        {
            logger.LogError(ex, "Audio engine not initialized");
            return TypedResults.Problem("The audio engine has not started yet. Try again in a moment; if this persists, restart OBMENIA.", statusCode: 400, title: "Audio engine not initialized");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get zones for device");
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to get zones for device");
        }
    }

    /// <summary>
    /// Builds the wire shape of a zone. Any kind other than Stream is sent as "device". For a
    /// device zone the state and error are always null and the listener count is always 0, whatever
    /// the domain object holds.
    /// </summary>
    private static ZoneDto ToDto(Zone z) => new()
    {
        Id = z.Id,
        Name = z.Name,
        DeviceId = z.DeviceId,
        DeviceKey = z.DeviceKey,
        ChannelIndex = z.ChannelIndex,
        IsStereo = z.IsStereo,
        IsAssigned = z.IsAssigned,
        Volume = z.Volume.Value,
        // The stored volume level is a fader position (0..1); VolumeDb is the same position in decibels.
        VolumeDb = ToWireDecibels(z.Volume.Value),
        IsMuted = z.IsMuted,
        RmsLevel = z.RmsLevel,
        PeakLevel = z.PeakLevel,
        Equalizer = new EqualizerDto { Bands = z.Equalizer.Bands, Enabled = z.Equalizer.Enabled },
        Compressor = new CompressorDto
        {
            Threshold = z.Compressor.Threshold,
            Ratio = z.Compressor.Ratio,
            AttackMs = z.Compressor.AttackMs,
            ReleaseMs = z.Compressor.ReleaseMs,
            MakeupGain = z.Compressor.MakeupGain,
            Enabled = z.Compressor.Enabled
        },
        IsFavorite = z.IsFavorite,
        Kind = z.Kind == ZoneKind.Stream ? "stream" : "device",
        StreamSettings = ToStreamDto(z.StreamSettings),
        StreamState = z.Kind == ZoneKind.Stream ? StreamStateToString(z.StreamState) : null,
        ListenerCount = z.Kind == ZoneKind.Stream ? z.ListenerCount : 0,
        StreamError = z.Kind == ZoneKind.Stream ? z.StreamError : null,
        // The reachable http://host:port/ URLs for the built-in server.
        ListenUrls = BuildListenUrls(z),
    };

    /// <summary>Best-effort http://host:port/ URLs for a stream zone's built-in mount (empty when not applicable).</summary>
    private static string[] BuildListenUrls(Zone z)
    {
        // Both conditions must hold: the zone is a stream, and its settings exist with the
        // built-in server enabled. The property pattern also captures those settings as s for the
        // port.
        if (z.Kind != ZoneKind.Stream || z.StreamSettings is not { ServerEnabled: true } s) return [];
        // No listen URLs while the encoder is stopped or in error.
        if (z.StreamState is StreamState.Offline or StreamState.Error) return [];

        // Builds one URL per LAN IPv4 address the host reports, all on the same server port. Two
        // adapters give two URLs, and no address gives an empty array.
        return LocalNetworkAddresses.GetLanIpv4Addresses()
            .Select(ip => $"http://{ip}:{s.ServerPort}/")
            .ToArray();
    }

    /// <summary>
    /// Outgoing mapping. CastPassword is always sent as null, so the stored password is never
    /// echoed in this DTO, and FromStreamDto keeps the stored one when a client sends that null
    /// back.
    /// </summary>
    private static StreamZoneSettingsDto? ToStreamDto(StreamZoneSettings? s)
    {
        if (s is null) return null;
        return new StreamZoneSettingsDto
        {
            Codec = s.Codec == StreamCodec.Opus ? "opus" : "mp3",
            BitrateKbps = s.BitrateKbps,
            ServerEnabled = s.ServerEnabled,
            ServerPort = s.ServerPort,
            CastEnabled = s.CastEnabled,
            CastUrl = s.CastUrl,
            CastPort = s.CastPort,
            CastMount = s.CastMount,
            CastPassword = null,
            StationName = s.StationName,
            SendMetadata = s.SendMetadata,
        };
    }

    /// <summary>
    /// Normalises client input. A codec other than "opus" (case-insensitive) becomes Mp3. URL and
    /// station name are trimmed, with null read as empty. A mount gets a leading slash, so "live"
    /// becomes "/live" and a blank becomes "". A null CastPassword falls back to the existing one,
    /// or to empty when there is none; an empty string does replace it.
    /// </summary>
    private static StreamZoneSettings FromStreamDto(StreamZoneSettingsDto dto, StreamZoneSettings? existing) => new()
    {
        Codec = string.Equals(dto.Codec, "opus", StringComparison.OrdinalIgnoreCase) ? StreamCodec.Opus : StreamCodec.Mp3,
        BitrateKbps = dto.BitrateKbps,
        ServerEnabled = dto.ServerEnabled,
        ServerPort = dto.ServerPort,
        CastEnabled = dto.CastEnabled,
        CastUrl = (dto.CastUrl ?? string.Empty).Trim(),
        CastPort = dto.CastPort,
        CastMount = string.IsNullOrWhiteSpace(dto.CastMount) ? "" : (dto.CastMount.StartsWith('/') ? dto.CastMount : "/" + dto.CastMount),
        CastPassword = dto.CastPassword ?? existing?.CastPassword ?? string.Empty,
        StationName = (dto.StationName ?? string.Empty).Trim(),
        SendMetadata = dto.SendMetadata,
    };

    /// <summary>
    /// Unlisted states, including Offline, map to "offline".
    /// </summary>
    private static string StreamStateToString(StreamState s) => s switch
    {
        StreamState.OnAir => "onAir",
        StreamState.Reconnecting => "reconnecting",
        StreamState.Error => "error",
        _ => "offline",
    };

    /// <summary>
    /// Feeds the create-zone form with the taken channels, the channels left for mono or stereo,
    /// which zone holds each channel, and the device's channel names.
    /// </summary>
    private static async Task<Results<Ok<AvailableChannelsResponse>, NotFound<ProblemDetails>, UnauthorizedHttpResult, ProblemHttpResult>> GetAvailableChannels(
        Guid deviceId,
        AuthContext authContext,
        IAudioEngine audioEngine,
        IZoneManager zoneManager,
        AppSettings settings,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        try
        {
            var devices = await audioEngine.GetDevicesAsync();
            var device = devices.FirstOrDefault(d => d.Id == deviceId);
            if (device == null)
                return TypedResults.NotFound(new ProblemDetails
                {
                    Title = "Device not found",
                    Detail = $"Device with ID {deviceId} was not found",
                    Status = 404
                });

            // Stored definitions are matched to the device by DeviceKey equal to the device's
            // Name, so the device key used throughout this file is the device name.
            var definitions = await zoneManager.GetDefinitionsAsync();
            var deviceDefs = definitions.Where(d => d.DeviceKey == device.Name).ToList();
            // Lists each zone on the device once with its start channel; a stereo occupant covers
            // ChannelIndex and the next channel.
            var (used, freeMono, freeStereo) = ComputeFreeChannels(device.ChannelCount, deviceDefs);
            var occupants = deviceDefs
                .Select(def => new ChannelOccupant
                {
                    ZoneId = def.Id,
                    ZoneName = def.Name,
                    ChannelIndex = def.ChannelIndex,
                    IsStereo = def.IsStereo,
                })
                .ToList();

            // Per-channel names of the device (empty where the device reports none).
            var channelNames = new string[device.ChannelCount];
            // Pads to ChannelCount. If a 4-channel device reports 2 names, channels 2 and 3 get
            // "", and names beyond ChannelCount are ignored.
            for (int i = 0; i < device.ChannelCount; i++)
                channelNames[i] = i < device.ChannelNames.Count ? device.ChannelNames[i] : "";

            // UsedChannels is sorted because a HashSet has no defined order; the free lists
            // already ascend from the loops in ComputeFreeChannels. StrictZoneChannels is passed
            // through from settings for the form and is not applied by this handler.
            var response = new AvailableChannelsResponse
            {
                DeviceId = device.Id,
                DeviceKey = device.Name,
                ChannelCount = device.ChannelCount,
                StrictZoneChannels = settings.StrictZoneChannels,
                UsedChannels = used.Order().ToArray(),
                FreeMonoChannels = freeMono.ToArray(),
                FreeStereoChannels = freeStereo.ToArray(),
                Occupants = occupants.ToArray(),
                ChannelNames = channelNames,
            };
            return TypedResults.Ok(response);
        }
        catch (Exception ex)
        {
            // Unlike the read endpoints, this handler has no separate InvalidOperationException
            // branch, so every failure is a 500.
            logger.LogError(ex, "Failed to get available channels for device {DeviceId}", deviceId);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to get available channels");
        }
    }

    /// <summary>
    /// Two paths share this route. Stream zones need the Streaming license feature and stream
    /// settings; device zones need a device that resolves to a key.
    /// </summary>
    private static async Task<Results<Created<ZoneDto>, BadRequest<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> CreateZone(
        CreateZoneRequest request,
        AuthContext authContext,
        IAudioEngine audioEngine,
        IZoneManager zoneManager,
        LicenseManager licenseManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        // Kind is compared case-insensitively; any other value, including null, takes the
        // device-zone path below.
        if (string.Equals(request.Kind, "stream", StringComparison.OrdinalIgnoreCase))
        {
            // The license check comes before input validation, so an unlicensed caller gets 403
            // even with a malformed body.
            if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.Streaming)) return TypedResults.StatusCode(403);
            if (request.StreamSettings is null)
                return TypedResults.BadRequest(new ProblemDetails { Title = "Stream settings required", Detail = "streamSettings is required when kind is \"stream\".", Status = 400 });

            try
            {
                var streamName = string.IsNullOrWhiteSpace(request.Name) ? "Stream" : request.Name.Trim();
                // A stream zone is not bound to a device: it gets an empty device key, channel 0
                // and a stereo layout. Null is passed as the existing settings, so a missing
                // password becomes empty, and a blank name falls back to "Stream".
                var def = new ZoneDefinition(Guid.NewGuid(), streamName, deviceKey: "", channelIndex: 0, isStereo: true)
                {
                    Kind = ZoneKind.Stream,
                    StreamSettings = FromStreamDto(request.StreamSettings, null),
                };
                var zone = await zoneManager.CreateAsync(def);
                logger.LogInformation("Created stream zone '{Name}'", streamName);
                return TypedResults.Created($"/api/zones/{zone.Id}", ToDto(zone));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the zone manager is returned to the caller as
                // a 400 carrying its message.
                return TypedResults.BadRequest(new ProblemDetails { Title = "Invalid zone", Detail = ex.Message, Status = 400 });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to create stream zone");
                return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to create zone");
            }
        }

        try
        {
            // An explicit deviceKey wins over deviceId; an id that no current device has yields
            // null, which becomes the 400 below.
            var deviceKey = await ResolveDeviceKeyAsync(request.DeviceId, request.DeviceKey, audioEngine);
            if (string.IsNullOrWhiteSpace(deviceKey))
                return TypedResults.BadRequest(new ProblemDetails
                {
                    Title = "Device required",
                    Detail = "Provide a valid deviceId or deviceKey for the zone.",
                    Status = 400
                });

            // The default name uses 1-based channel numbers. Device key "Out" with ChannelIndex 2
            // gives "Out ch3", or "Out ch3-4" when stereo.
            var name = string.IsNullOrWhiteSpace(request.Name)
                ? $"{deviceKey} ch{request.ChannelIndex + 1}" + (request.IsStereo ? $"-{request.ChannelIndex + 2}" : "")
                : request.Name.Trim();

            // ChannelIndex and IsStereo are passed through as sent; any InvalidOperationException
            // the zone manager throws for them is caught below.
            var def = new ZoneDefinition(Guid.NewGuid(), name, deviceKey, request.ChannelIndex, request.IsStereo);
            var zone = await zoneManager.CreateAsync(def);
            logger.LogInformation("Created zone '{Name}' on {Device} channel {Channel} (stereo={Stereo})",
                name, deviceKey, request.ChannelIndex, request.IsStereo);
            return TypedResults.Created($"/api/zones/{zone.Id}", ToDto(zone));
        }
        catch (InvalidOperationException ex)
        {
            // Domain rule violations surface as 400 with the reason.
            return TypedResults.BadRequest(new ProblemDetails
            {
                Title = "Invalid zone",
                Detail = ex.Message,
                Status = 400
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create zone");
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to create zone");
        }
    }

    /// <summary>
    /// Returns the device's used channels (both legs of stereo zones), its free mono channels and its
    /// free even-aligned stereo pairs (both legs free).
    /// </summary>
    private static (HashSet<int> Used, List<int> FreeMono, List<int> FreeStereo) ComputeFreeChannels(
        int channelCount, IEnumerable<ZoneDefinition> deviceDefs)
    {
        // Used holds every occupied channel. A stereo zone occupies its start channel and the next
        // one, whether or not the start is even.
        var used = new HashSet<int>();
        foreach (var d in deviceDefs)
        {
            used.Add(d.ChannelIndex);
            if (d.IsStereo) used.Add(d.ChannelIndex + 1);
        }

        var freeMono = new List<int>();
        // Example with 4 channels, a mono zone at 1 and a stereo zone at 2: used is {1, 2, 3}, so
        // free mono is [0].
        for (int ch = 0; ch < channelCount; ch++)
            if (!used.Contains(ch)) freeMono.Add(ch);

        var freeStereo = new List<int>();
        // Pairs start only at even channels and need both legs free. In the same example ch 0
        // fails on 1 and ch 2 fails on itself, giving no free stereo pair. A trailing odd channel
        // never forms a pair.
        for (int ch = 0; ch + 1 < channelCount; ch += 2)
            if (!used.Contains(ch) && !used.Contains(ch + 1)) freeStereo.Add(ch);

        // With no definitions every channel is free mono and every full even pair is free stereo.
        return (used, freeMono, freeStereo);
    }

    /// <summary>
    /// Bulk-create zones for every free mono channel (or every free stereo pair when isStereo).
    /// Validation/creation failures come back as a 400 problem; occupied channels are skipped.
    /// </summary>
    private static async Task<Results<Ok<BulkCreateZonesResponse>, NotFound<ProblemDetails>, BadRequest<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> CreateZonesBulk(
        BulkCreateZonesRequest request,
        AuthContext authContext,
        IAudioEngine audioEngine,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        try
        {
            // The device must appear in the engine's current list; an id not in that list is a
            // 404, so bulk creation cannot target an absent device.
            var devices = await audioEngine.GetDevicesAsync();
            var device = devices.FirstOrDefault(d => d.Id == request.DeviceId);
            if (device == null)
                return TypedResults.NotFound(new ProblemDetails
                {
                    Title = "Device not found",
                    Detail = $"Device with ID {request.DeviceId} was not found",
                    Status = 404
                });

            var definitions = await zoneManager.GetDefinitionsAsync();
            // Only free channels become definitions, so occupied channels are passed over instead
            // of failing the batch.
            var deviceDefs = definitions.Where(d => d.DeviceKey == device.Name).ToList();
            var (_, freeMono, freeStereo) = ComputeFreeChannels(device.ChannelCount, deviceDefs);

            // A blank prefix falls back to the device name; prefix "Hall" on a stereo pair
            // starting at 2 gives "Hall ch3-4".
            var prefix = string.IsNullOrWhiteSpace(request.NamePrefix) ? device.Name : request.NamePrefix.Trim();
            // Holds the start channel of each zone to create, taken from the free list for the
            // chosen layout.
            var channels = request.IsStereo ? freeStereo : freeMono;
            var defs = channels.Select(ch =>
                new ZoneDefinition(Guid.NewGuid(),
                    request.IsStereo ? $"{prefix} ch{ch + 1}-{ch + 2}" : $"{prefix} ch{ch + 1}",
                    device.Name, ch, request.IsStereo)).ToList();

            // CreateManyAsync is not called when nothing is free, so a fully used device returns
            // 200 with an empty Created list.
            var created = defs.Count == 0
                ? Array.Empty<Zone>()
                : await zoneManager.CreateManyAsync(defs);

            int channelsPerZone = request.IsStereo ? 2 : 1;
            // Skipped counts every channel not covered by a zone created in this call, including
            // ones already occupied. With 8 channels and 0 and 1 in use, mono creates 6 zones and
            // skips 8 - 6 = 2, and stereo creates pairs at 2, 4 and 6 and skips 8 - 6 = 2. A free
            // 5-channel device in stereo creates pairs at 0 and 2 and skips 5 - 4 = 1.
            int skipped = device.ChannelCount - (created.Count * channelsPerZone);
            logger.LogInformation("Bulk-created {Count} {Layout} zone(s) on '{Device}' ({Skipped} channels skipped)",
                created.Count, request.IsStereo ? "stereo" : "mono", device.Name, skipped);
            return TypedResults.Ok(new BulkCreateZonesResponse
            {
                Created = created.Select(ToDto).ToArray(),
                Skipped = skipped,
            });
        }
        catch (InvalidOperationException ex)
        {
            // A failure from the batch create is returned as one 400 for the whole request; the
            // response then lists no created zones.
            return TypedResults.BadRequest(new ProblemDetails
            {
                Title = "Invalid zone batch",
                Detail = ex.Message,
                Status = 400
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to bulk-create zones for device {DeviceId}", request.DeviceId);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to bulk-create zones");
        }
    }

    /// <summary>
    /// Returns the trimmed key when one is given, otherwise the name of the device whose id
    /// matches, or null. CreateZone rejects null, while UpdateZone keeps the zone's current key.
    /// </summary>
    private static async Task<string?> ResolveDeviceKeyAsync(Guid? deviceId, string? deviceKey, IAudioEngine audioEngine)
    {
        if (!string.IsNullOrWhiteSpace(deviceKey)) return deviceKey.Trim();
        if (deviceId is { } id)
        {
            var devices = await audioEngine.GetDevicesAsync();
            return devices.FirstOrDefault(d => d.Id == id)?.Name;
        }
        return null;
    }

    /// <summary>
    /// Rewrites a device zone's routing. The request's ChannelIndex and IsStereo are always
    /// applied, while name and device fall back to the existing values when missing.
    /// </summary>
    private static async Task<Results<Ok<ZoneDto>, NotFound, BadRequest<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> UpdateZone(
        Guid id,
        UpdateZoneRequest request,
        AuthContext authContext,
        IAudioEngine audioEngine,
        IZoneManager zoneManager,
        IMatrixRouter matrixRouter,
        IPlayerManager playerManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        try
        {
            // The stored definition supplies the values that the rebuilt definition copies, and
            // its Kind decides whether this endpoint may edit it.
            var defs = await zoneManager.GetDefinitionsAsync();
            var existing = defs.FirstOrDefault(d => d.Id == id);
            if (existing is null) return TypedResults.NotFound();

            // A stream zone is edited via the dedicated stream-settings endpoint and renamed via RenameZone.
            if (existing.Kind == ZoneKind.Stream)
                return TypedResults.BadRequest(new ProblemDetails
                {
                    Title = "Not a device zone",
                    Detail = "This is a stream zone. Use PUT /api/zones/{id}/stream-settings to edit it, and PUT /api/zones/{id}/name to rename it.",
                    Status = 400,
                });

            var deviceKey = await ResolveDeviceKeyAsync(request.DeviceId, request.DeviceKey, audioEngine);
            // A deviceId that matches no current device also resolves to null here, so the zone
            // keeps its current device key.
            var effectiveDeviceKey = deviceKey ?? existing.DeviceKey;

            // Preserve the zone's mix settings across an edit — a zone edit changes only its routing
            // (device / channels / name), never its volume, mute, EQ or compressor.
            var updated = new ZoneDefinition(id,
                string.IsNullOrWhiteSpace(request.Name) ? existing.Name : request.Name.Trim(),
                effectiveDeviceKey, request.ChannelIndex, request.IsStereo)
            {
                Volume = existing.Volume,
                IsMuted = existing.IsMuted,
                Equalizer = existing.Equalizer,
                Compressor = existing.Compressor,
                IsFavorite = existing.IsFavorite,
            };

            // Players currently routed to this zone must resync to its new device/channels;
            // the routes are captured before the update.
            var routedPlayerIds = await matrixRouter.GetZoneRoutesAsync(id);
            // The update comes after the routes are read and before players reapply, so each
            // reapply sees the zone's new device and channels.
            await zoneManager.UpdateAsync(updated);
            // Players are reapplied one at a time. If one throws, the zone is already updated, the
            // remaining players are not reapplied, and the catch below answers the request.
            foreach (var playerId in routedPlayerIds)
                await playerManager.ReapplyPlayerOutputAsync(playerId);

            // The zone is read again after the update, so the response shows what the zone manager
            // produced rather than echoing the request.
            var zone = await zoneManager.GetByIdAsync(id);
            logger.LogInformation("Updated zone {Id}", id);
            return zone is null ? TypedResults.NotFound() : TypedResults.Ok(ToDto(zone));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(new ProblemDetails { Title = "Invalid zone", Detail = ex.Message, Status = 400 });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update zone {Id}", id);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to update zone");
        }
    }

    /// <summary>
    /// Replaces a stream zone's broadcast settings and copies name, mix settings and favorite flag
    /// from the stored definition; a device zone is rejected with 400.
    /// </summary>
    private static async Task<Results<Ok<ZoneDto>, NotFound, BadRequest<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> SetStreamSettings(
        Guid id,
        StreamZoneSettingsDto request,
        AuthContext authContext,
        IZoneManager zoneManager,
        LicenseManager licenseManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.Streaming)) return TypedResults.StatusCode(403);

        try
        {
            var defs = await zoneManager.GetDefinitionsAsync();
            var existing = defs.FirstOrDefault(d => d.Id == id);
            if (existing is null) return TypedResults.NotFound();
            if (existing.Kind != ZoneKind.Stream)
                return TypedResults.BadRequest(new ProblemDetails { Title = "Not a stream zone", Detail = "This zone is not a stream zone.", Status = 400 });

            // Passing existing.StreamSettings lets FromStreamDto keep the stored cast password
            // when the request sends none.
            var updated = new ZoneDefinition(id, existing.Name, existing.DeviceKey, existing.ChannelIndex, existing.IsStereo)
            {
                Kind = ZoneKind.Stream,
                StreamSettings = FromStreamDto(request, existing.StreamSettings),
                Volume = existing.Volume, IsMuted = existing.IsMuted,
                Equalizer = existing.Equalizer, Compressor = existing.Compressor, IsFavorite = existing.IsFavorite,
            };

            await zoneManager.UpdateAsync(updated);
            var zone = await zoneManager.GetByIdAsync(id);
            logger.LogInformation("Updated stream settings for zone {Id}", id);
            return zone is null ? TypedResults.NotFound() : TypedResults.Ok(ToDto(zone));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(new ProblemDetails { Title = "Invalid stream settings", Detail = ex.Message, Status = 400 });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update stream settings for zone {Id}", id);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to update stream settings");
        }
    }

    /// <summary>
    /// Requires sign-in but not admin; StreamZoneValidator picks the port from every stored
    /// definition, and this handler only wraps the result.
    /// </summary>
    private static async Task<Results<Ok<SuggestStreamPortResponse>, UnauthorizedHttpResult>> SuggestStreamPort(
        AuthContext authContext,
        IZoneManager zoneManager)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();

        var defs = await zoneManager.GetDefinitionsAsync();
        return TypedResults.Ok(new SuggestStreamPortResponse { Port = StreamZoneValidator.SuggestPort(defs) });
    }

    /// <summary>
    /// Detaches the zone from players that route to it, then removes it. A missing id is a 404, and
    /// every other failure, including InvalidOperationException, is a 500.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> DeleteZone(
        Guid id,
        AuthContext authContext,
        IZoneManager zoneManager,
        IPlayerManager playerManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        try
        {
            var defs = await zoneManager.GetDefinitionsAsync();
            var def = defs.FirstOrDefault(d => d.Id == id);
            if (def is null) return TypedResults.NotFound();

            // Players keep their zones in RoutedZoneIds and route them again on every load, so the
            // zone leaves them before it goes.
            foreach (var player in await playerManager.GetAllAsync())
                if (player.RoutedZoneIds.Contains(id)) await playerManager.DetachFromZonesAsync(player.Id, [id]);

            // If a detach throws, the zone is not deleted, though players handled before the
            // failure stay detached.
            await zoneManager.DeleteAsync(id);
            logger.LogInformation("Deleted zone {Id}", id);
            return TypedResults.NoContent();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete zone {Id}", id);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to delete zone");
        }
    }

    /// <summary>
    /// A blank name gets a bare-string 400 rather than ProblemDetails, and an
    /// InvalidOperationException from the zone manager becomes a plain 404.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> RenameZone(
        Guid id,
        RenameZoneRequest request,
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);

        if (string.IsNullOrWhiteSpace(request.Name))
            return TypedResults.BadRequest("Zone name cannot be empty");

        try
        {
            await zoneManager.SetNameAsync(id, request.Name.Trim());
            // The log records the name as sent, before trimming.
            logger.LogInformation("Renamed zone {ZoneId} to {Name}", id, request.Name);
            return TypedResults.NoContent();
        }
        catch (InvalidOperationException)
        {
            return TypedResults.NotFound();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to rename zone {ZoneId}", id);
            // Other exceptions are logged and rethrown, so the response comes from the app's
            // exception handling rather than a problem result from this handler.
            throw;
        }
    }

    /// <summary>
    /// Mix controls check CanControlZone instead of the admin role, so a non-admin with control
    /// rights on a zone can change its volume.
    /// </summary>
    private static async Task<Results<Ok, NotFound<ProblemDetails>, BadRequest<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> SetZoneVolume(
        Guid id,
        [FromBody] SetZoneVolumeRequest request,
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (!authContext.CanControlZone(id)) return TypedResults.StatusCode(403);

        // The body is validated before the zone manager is touched, so an invalid request never
        // reaches it.
        if (!TryResolveVolume(request.Volume, request.VolumeDb, out var level, out var error))
            return TypedResults.BadRequest(new ProblemDetails { Title = "Invalid volume request", Detail = error, Status = 400 });

        try
        {
            await zoneManager.SetVolumeAsync(id, level);
            logger.LogInformation("Set zone {ZoneId} volume to {Volume}", id, level.Value);
            return TypedResults.Ok();
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException from the zone manager is answered as a missing zone.
            logger.LogError(ex, "Zone not found: {ZoneId}", id);
            return TypedResults.NotFound(new ProblemDetails
            {
                Title = "Zone not found",
                Detail = $"Zone with ID {id} was not found",
                Status = 404
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set zone volume for zone {ZoneId}", id);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to set zone volume");
        }
    }

    /// <summary>
    /// Resolves the request to a <see cref="Level"/> fader position. Provide either
    /// 'volume' (0..1 fader position) or 'volumeDb' (-40..0 dB), not both.
    /// </summary>
    internal static bool TryResolveVolume(float? volume, double? volumeDb, out Level level, out string error)
    {
        // An out parameter must be assigned on every path; callers read level only when the method
        // returns true.
        level = default;

        // Sending both fields is rejected even when they agree, such as volume 1 with volumeDb 0.
        if (volume.HasValue && volumeDb.HasValue)
        {
            error = "Supply either volume or volumeDb, not both";
            return false;
        }

        if (volumeDb.HasValue)
        {
            // Decibels are clamped rather than rejected, so -55 becomes -40 and 3 becomes 0, then
            // VolumeHelper converts the result to a fader position.
            float db = (float)Math.Clamp(volumeDb.Value, -40d, 0d);
            level = new Level(VolumeHelper.FaderDecibelsToSlider(db));
            error = string.Empty;
            return true;
        }

        if (volume.HasValue)
        {
            // Fader positions outside 0..1 are rejected rather than clamped: 1.2 fails while 1
            // passes.
            if (volume.Value < 0f || volume.Value > 1f)
            {
                error = "Volume must be between 0 and 1";
                return false;
            }

            level = new Level(volume.Value);
            error = string.Empty;
            return true;
        }

        // Reached only when the request sent neither field.
        error = "Supply either volume (0-1 fader position) or volumeDb (-40 to 0 dB)";
        return false;
    }

    /// <summary>
    /// Converts a fader position to the API's VolumeDb value (-40 to 0 dB); silence maps to -40 dB.
    /// </summary>
    internal static double ToWireDecibels(float sliderValue)
    {
        // Silence comes back from the helper as negative infinity, which standard JSON numbers
        // cannot represent. It is reported as -40, the bottom of the range TryResolveVolume
        // accepts.
        float db = VolumeHelper.SliderToFaderDecibels(sliderValue);
        return float.IsNegativeInfinity(db) ? -40f : db;
    }

    /// <summary>
    /// Same pattern as SetZoneVolume: a per-zone control right, InvalidOperationException as 404,
    /// and other failures as 500.
    /// </summary>
    private static async Task<Results<Ok, NotFound<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> SetZoneMute(
        Guid id,
        [FromBody] SetMuteRequest request,
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (!authContext.CanControlZone(id)) return TypedResults.StatusCode(403);

        try
        {
            await zoneManager.SetMuteAsync(id, request.IsMuted);
            logger.LogInformation("Set zone {ZoneId} mute to {IsMuted}", id, request.IsMuted);
            return TypedResults.Ok();
        }
        catch (InvalidOperationException ex)
        {
            logger.LogError(ex, "Zone not found: {ZoneId}", id);
            return TypedResults.NotFound(new ProblemDetails
            {
                Title = "Zone not found",
                Detail = $"Zone with ID {id} was not found",
                Status = 404
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set zone mute for zone {ZoneId}", id);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to set zone mute");
        }
    }

    private static async Task<Results<Ok, NotFound<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> SetZoneEqualizer(
        Guid id,
        [FromBody] SetEqualizerRequest request,
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (!authContext.CanControlZone(id)) return TypedResults.StatusCode(403);

        try
        {
            // The settings are built inside the try, so an InvalidOperationException from building
            // them and one from the zone manager both land in the 404 branch below.
            var settings = new EqualizerSettings(request.Bands) { Enabled = request.Enabled };
            await zoneManager.SetEqualizerAsync(id, settings);
            logger.LogInformation("Set zone {ZoneId} 10-band equalizer", id);
            return TypedResults.Ok();
        }
        catch (InvalidOperationException ex)
        {
            logger.LogError(ex, "Zone not found: {ZoneId}", id);
            return TypedResults.NotFound(new ProblemDetails
            {
                Title = "Zone not found",
                Detail = $"Zone with ID {id} was not found",
                Status = 404
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set zone equalizer for zone {ZoneId}", id);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to set zone equalizer");
        }
    }

    private static async Task<Results<Ok, NotFound<ProblemDetails>, UnauthorizedHttpResult, StatusCodeHttpResult, ProblemHttpResult>> SetZoneCompressor(
        Guid id,
        [FromBody] SetCompressorRequest request,
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (!authContext.CanControlZone(id)) return TypedResults.StatusCode(403);

        try
        {
            // The whole compressor block is replaced with the request's values in one call, not
            // merged field by field with the current settings.
            var settings = new CompressorSettings
            {
                Threshold = request.Threshold,
                Ratio = request.Ratio,
                AttackMs = request.AttackMs,
                ReleaseMs = request.ReleaseMs,
                MakeupGain = request.MakeupGain,
                Enabled = request.Enabled
            };
            await zoneManager.SetCompressorAsync(id, settings);
            logger.LogInformation("Set zone {ZoneId} compressor enabled:{Enabled}", id, request.Enabled);
            return TypedResults.Ok();
        }
        catch (InvalidOperationException ex)
        {
            logger.LogError(ex, "Zone not found: {ZoneId}", id);
            return TypedResults.NotFound(new ProblemDetails
            {
                Title = "Zone not found",
                Detail = $"Zone with ID {id} was not found",
                Status = 404
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set zone compressor for zone {ZoneId}", id);
            return TypedResults.Problem(ex.Message, statusCode: 500, title: "Failed to set zone compressor");
        }
    }

    /// <summary>
    /// Favorite is a per-zone control action, not admin-only. Success is 204 with no body, and like
    /// RenameZone it rethrows unexpected failures after logging.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> SetZoneFavorite(
        Guid id,
        SetFavoriteRequest request,
        AuthContext authContext,
        IZoneManager zoneManager,
        ILogger<Program> logger)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (!authContext.CanControlZone(id)) return TypedResults.StatusCode(403);

        try
        {
            await zoneManager.SetFavoriteAsync(id, request.IsFavorite);
            return TypedResults.NoContent();
        }
        catch (InvalidOperationException)
        {
            return TypedResults.NotFound();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set zone favorite for zone {ZoneId}", id);
            throw;
        }
    }
}
