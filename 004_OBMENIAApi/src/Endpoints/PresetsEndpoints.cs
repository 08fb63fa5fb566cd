/*
 * Exposes create, read, update and delete HTTP endpoints under /api/presets for two kinds of audio
 * preset, EQ band sets and compressor settings, and delegates all storage to IPresetManager. Each
 * handler receives an AuthContext and IPresetManager from the request and starts with the same
 * gate: RequireAuth first, then, for writes only, RequireAdmin. Update and delete look the preset
 * up before acting so that a missing id becomes 404. Results come back as entities and are turned
 * into response contracts by two mapping helpers at the bottom.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Endpoints for managing audio presets (EQ and Compressor).
/// </summary>
public static class PresetsEndpoints
{
    /// <summary>
    /// Called once at startup on the route builder; every route below is relative to the group
    /// prefix, so "eq" resolves to /api/presets/eq.
    /// </summary>
    public static void MapPresetsEndpoints(this IEndpointRouteBuilder app)
    {
        // The group shares one OpenAPI tag, so all eight operations appear together in the
        // generated docs.
        var group = app.MapGroup("/api/presets")
            .WithTags("Presets");

        // === EQ Presets ===
        group.MapGet("eq", GetAllEqPresets)
            .WithName("GetAllEqPresets")
            .WithSummary("Get all EQ presets")
            .Produces<OBMENIA.Api.Contracts.EqPresetResponse[]>();

        // POST and GET share the "eq" path; ASP.NET Core routing picks the handler by HTTP method.
        group.MapPost("eq", CreateEqPreset)
            .WithName("CreateEqPreset")
            .WithSummary("Create a new EQ preset")
            .Produces<OBMENIA.Api.Contracts.EqPresetResponse>(StatusCodes.Status201Created)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden);

        // The guid route constraint means a non-GUID segment never reaches the handler; routing
        // itself answers 404.
        group.MapPut("eq/{id:guid}", UpdateEqPreset)
            .WithName("UpdateEqPreset")
            .WithSummary("Update an EQ preset")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        // DELETE uses the same id template as PUT, so the Location returned by CreateEqPreset
        // addresses both.
        group.MapDelete("eq/{id:guid}", DeleteEqPreset)
            .WithName("DeleteEqPreset")
            .WithSummary("Delete an EQ preset")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        // === Compressor Presets ===
        group.MapGet("compressor", GetAllCompressorPresets)
            .WithName("GetAllCompressorPresets")
            .WithSummary("Get all compressor presets")
            .Produces<OBMENIA.Api.Contracts.CompressorPresetResponse[]>();

        // Mirrors the EQ create route, but the request carries the scalar compressor parameters
        // instead of bands.
        group.MapPost("compressor", CreateCompressorPreset)
            .WithName("CreateCompressorPreset")
            .WithSummary("Create a new compressor preset")
            .Produces<OBMENIA.Api.Contracts.CompressorPresetResponse>(StatusCodes.Status201Created)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden);

        // Same guid constraint as the EQ routes.
        group.MapPut("compressor/{id:guid}", UpdateCompressorPreset)
            .WithName("UpdateCompressorPreset")
            .WithSummary("Update a compressor preset")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);

        // Last route in the group; the handlers follow the same gate order as their EQ
        // counterparts.
        group.MapDelete("compressor/{id:guid}", DeleteCompressorPreset)
            .WithName("DeleteCompressorPreset")
            .WithSummary("Delete a compressor preset")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden)
            .Produces(StatusCodes.Status404NotFound);
    }

    // === EQ Presets ===

    private static async Task<Results<Ok<OBMENIA.Api.Contracts.EqPresetResponse[]>, UnauthorizedHttpResult>> GetAllEqPresets(
        AuthContext authContext,
        IPresetManager presetManager)
    {
        // A true result from RequireAuth ends the request with 401; reads need no admin check.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        var presets = await presetManager.GetAllEqPresetsAsync();
        // Every entity passes through ToEqResponse, and the array is built eagerly; an empty store
        // yields an empty JSON array.
        return TypedResults.Ok(presets.Select(ToEqResponse).ToArray());
    }

    private static async Task<Results<Created<OBMENIA.Api.Contracts.EqPresetResponse>, BadRequest, UnauthorizedHttpResult, StatusCodeHttpResult>> CreateEqPreset(
        CreateEqPresetRequest request,
        AuthContext authContext,
        IPresetManager presetManager)
    {
        // The authentication check runs before the admin check, so an anonymous caller gets 401
        // rather than 403.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        // A plain 403 status result is returned; no authentication scheme is invoked.
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Null, empty or whitespace-only names are refused before the manager is called; Bands is
        // passed on without checks here.
        if (string.IsNullOrWhiteSpace(request.Name))
            return TypedResults.BadRequest();

        var preset = await presetManager.CreateEqPresetAsync(request.Name, request.Bands);
        // The Location header is built from the new preset's Id, for example /api/presets/eq/{Id},
        // matching the PUT and DELETE template.
        return TypedResults.Created($"/api/presets/eq/{preset.Id}", ToEqResponse(preset));
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> UpdateEqPreset(
        Guid id,
        UpdateEqPresetRequest request,
        AuthContext authContext,
        IPresetManager presetManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // The lookup is only an existence test; its result is not otherwise used.
        var existing = await presetManager.GetEqPresetByIdAsync(id);
        if (existing is null)
            return TypedResults.NotFound();

        // Name and Bands go to the manager as sent; this handler does not apply the blank-name
        // check used on create.
        await presetManager.UpdateEqPresetAsync(id, request.Name, request.Bands);
        // The updated preset is not returned, so a client must GET the list to see the stored
        // values.
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DeleteEqPreset(
        Guid id,
        AuthContext authContext,
        IPresetManager presetManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Same existence test as UpdateEqPreset, giving 404 for an id that is not stored.
        var existing = await presetManager.GetEqPresetByIdAsync(id);
        if (existing is null)
            return TypedResults.NotFound();

        await presetManager.DeleteEqPresetAsync(id);
        return TypedResults.NoContent();
    }

    // === Compressor Presets ===

    private static async Task<Results<Ok<OBMENIA.Api.Contracts.CompressorPresetResponse[]>, UnauthorizedHttpResult>> GetAllCompressorPresets(
        AuthContext authContext,
        IPresetManager presetManager)
    {
        // Same gate as the EQ read: authentication only.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        var presets = await presetManager.GetAllCompressorPresetsAsync();
        // Entities are mapped through ToCompressorResponse one to one.
        return TypedResults.Ok(presets.Select(ToCompressorResponse).ToArray());
    }

    private static async Task<Results<Created<OBMENIA.Api.Contracts.CompressorPresetResponse>, BadRequest, UnauthorizedHttpResult, StatusCodeHttpResult>> CreateCompressorPreset(
        CreateCompressorPresetRequest request,
        AuthContext authContext,
        IPresetManager presetManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Only the name is validated; the numeric parameters reach the manager unchecked.
        if (string.IsNullOrWhiteSpace(request.Name))
            return TypedResults.BadRequest();

        // The arguments are positional, so their order must match the manager's parameter order:
        // threshold, ratio, attack, release, makeup gain.
        var preset = await presetManager.CreateCompressorPresetAsync(
            request.Name, request.Threshold, request.Ratio, 
            request.AttackMs, request.ReleaseMs, request.MakeupGain);
        // Location follows the compressor id route, for example /api/presets/compressor/{Id}.
        return TypedResults.Created($"/api/presets/compressor/{preset.Id}", ToCompressorResponse(preset));
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> UpdateCompressorPreset(
        Guid id,
        UpdateCompressorPresetRequest request,
        AuthContext authContext,
        IPresetManager presetManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Existence test only; a null result short-circuits to 404.
        var existing = await presetManager.GetCompressorPresetByIdAsync(id);
        if (existing is null)
            return TypedResults.NotFound();

        // Same positional order as in create, led by the route id.
        await presetManager.UpdateCompressorPresetAsync(
            id, request.Name, request.Threshold, request.Ratio,
            request.AttackMs, request.ReleaseMs, request.MakeupGain);
        return TypedResults.NoContent();
    }

    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DeleteCompressorPreset(
        Guid id,
        AuthContext authContext,
        IPresetManager presetManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // The lookup keeps DeleteCompressorPresetAsync from being called with an unknown id.
        var existing = await presetManager.GetCompressorPresetByIdAsync(id);
        if (existing is null)
            return TypedResults.NotFound();

        await presetManager.DeleteCompressorPresetAsync(id);
        // 204 signals success with no body.
        return TypedResults.NoContent();
    }

    // === Mapping Helpers ===

    private static OBMENIA.Api.Contracts.EqPresetResponse ToEqResponse(EqPreset preset) => new()
    {
        Id = preset.Id,
        Name = preset.Name,
        Bands = preset.Bands
    };

    /// <summary>
    /// Copies each compressor field by name onto the response contract; a field added to one side
    /// must be added here too or it will not be serialized.
    /// </summary>
    private static OBMENIA.Api.Contracts.CompressorPresetResponse ToCompressorResponse(CompressorPreset preset) => new()
    {
        Id = preset.Id,
        Name = preset.Name,
        Threshold = preset.Threshold,
        Ratio = preset.Ratio,
        AttackMs = preset.AttackMs,
        ReleaseMs = preset.ReleaseMs,
        MakeupGain = preset.MakeupGain
    };
}
