/*
 * Exposes HTTP endpoints under /api/jingles that list, create, update, delete, play and stop
 * jingles, and hands storage and playback to IJingleManager after the caller passes the
 * AuthContext checks. Create and update either keep a supplied file path or produce audio through
 * ITtsService. They reuse a preview file when the client's preview hash equals the hash computed
 * from the request, and otherwise synthesize into the jingle's own output path. The Azure and
 * ElevenLabs providers need the TtsCloud license feature. Create, update, delete and play call
 * MarkDirtyAsync after they succeed, and files are removed only when IsOwnedTtsFile matches them.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Endpoints;

public static class JinglesEndpoints
{
    /// <summary>
    /// Every route shares the group prefix. The {id:guid} constraint means a non-GUID id never
    /// reaches a handler. The Produces calls only describe status codes for endpoint metadata.
    /// </summary>
    public static void MapJinglesEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/jingles").WithTags("Jingles");

        group.MapGet("", GetAllJingles)
            .WithName("GetAllJingles")
            .WithSummary("Get all jingles")
            .Produces<JingleResponse[]>();

        group.MapPost("", CreateJingle)
            .WithName("CreateJingle")
            .WithSummary("Create a new jingle (file-based or TTS)")
            .Produces<JingleResponse>(201)
            .Produces(400)
            .Produces(403)
            .Produces(502);

        group.MapPut("{id:guid}", UpdateJingle)
            .WithName("UpdateJingle")
            .WithSummary("Update jingle settings")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(502);

        group.MapDelete("{id:guid}", DeleteJingle)
            .WithName("DeleteJingle")
            .WithSummary("Delete a jingle")
            .Produces(204)
            .Produces(403)
            .Produces(404);

        group.MapPost("{id:guid}/play", PlayJingle)
            .WithName("PlayJingle")
            .WithSummary("Play a jingle on target players or zones")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        group.MapPost("{id:guid}/stop", StopJingle)
            .WithName("StopJingle")
            .WithSummary("Stop a playing jingle")
            .Produces(204)
            .Produces(403)
            .Produces(404);
    }

    /// <summary>
    /// Only authentication is checked here, with no role check. When RequireAuth returns true the
    /// request ends with 401, and otherwise every stored jingle is mapped through ToResponse.
    /// </summary>
    private static async Task<Results<Ok<JingleResponse[]>, UnauthorizedHttpResult>> GetAllJingles(
        AuthContext authContext,
        IJingleManager jingleManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        var jingles = await jingleManager.GetAllAsync();
        var responses = jingles.Select(ToResponse).ToArray();
        return TypedResults.Ok(responses);
    }

    /// <summary>
    /// Checks run in a fixed order: authentication (401), admin role (403), a non-blank name (400),
    /// then the audio source. A non-blank TtsText takes precedence, so a FilePath sent with it is
    /// ignored.
    /// </summary>
    private static async Task<Results<Created<JingleResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> CreateJingle(
        CreateJingleRequest request,
        AuthContext authContext,
        IJingleManager jingleManager,
        IWorkspaceManager workspaceManager,
        ITtsService ttsService,
        AppSettings appSettings,
        LicenseManager licenseManager,
        ILogger<JinglesLog> logger)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(403);

        if (string.IsNullOrWhiteSpace(request.Name))
            return TypedResults.BadRequest("Name is required.");

        var jingle = new Jingle
        {
            Name = request.Name,
        };

        if (!string.IsNullOrWhiteSpace(request.TtsText))
        {
            // The raw text length is compared, whitespace included. For example, with TtsMaxChars
            // at 500, a 501-character text returns 400 before any provider work.
            if (request.TtsText.Length > appSettings.TtsMaxChars)
                return TypedResults.BadRequest(
                    $"TTS text exceeds the configured limit ({appSettings.TtsMaxChars} characters).");

            // A blank provider becomes "Windows", and a missing rate becomes 1.0 before ClampRate
            // limits it to the provider's range.
            var provider = string.IsNullOrWhiteSpace(request.TtsProvider) ? "Windows" : request.TtsProvider!;
            var rate = ttsService.ClampRate(provider, request.TtsRate ?? 1.0f);

            // The license check runs before any voice lookup or synthesis, so an unlicensed cloud
            // request stops with 403 first.
            if (IsCloudTtsProvider(provider) && !licenseManager.IsEnabled(LicenseFeature.TtsCloud))
                return TypedResults.StatusCode(403);
            try
            {
                var voiceId = request.TtsVoiceId;
                // With no voice given, the provider's first listed voice is used. An empty list or
                // an empty id yields 400.
                if (string.IsNullOrWhiteSpace(voiceId))
                {
                    var voices = await ttsService.GetVoicesAsync(provider);
                    voiceId = voices.FirstOrDefault()?.Id ?? "";
                    if (string.IsNullOrEmpty(voiceId))
                        return TypedResults.BadRequest($"No voices available for provider '{provider}'.");
                }

                // The hash covers provider, voice, clamped rate and text. If the client's preview
                // hash matches, TryPromotePreview may claim that preview file for this jingle id,
                // and a null result falls through to a fresh synthesis.
                var hash = ttsService.ComputeHash(provider, voiceId, rate, request.TtsText);
                var outputPath = request.TtsPreviewHash == hash
                    ? ttsService.TryPromotePreview(hash, jingle.Id, provider)
                    : null;
                if (outputPath is null)
                {
                    // The output path is derived from jingle.Id, which exists before CreateAsync
                    // runs. The hash returned by synthesis replaces the locally computed one.
                    var target = ttsService.GetOutputPathForJingle(jingle.Id, provider);
                    var synthesis = await ttsService.SynthesizeAsync(new Core.Domain.ValueObjects.TtsSynthesisRequest
                    {
                        Text = request.TtsText,
                        Provider = provider,
                        VoiceId = voiceId,
                        Rate = rate,
                        OutputPath = target,
                    });
                    outputPath = synthesis.OutputPath;
                    hash = synthesis.Hash;
                }
                jingle.FilePath = outputPath;
                jingle.TtsText = request.TtsText;
                jingle.TtsVoiceId = voiceId;
                jingle.TtsLanguage = request.TtsLanguage;
                jingle.TtsProvider = provider;
                jingle.TtsRate = rate;
                jingle.TtsSynthesisHash = hash;
            }
            catch (Exception ex)
            {
                // Any exception from voice listing, preview promotion or synthesis becomes a 400
                // carrying the exception message, and no jingle is created.
                logger.LogError(ex, "Failed to synthesize TTS jingle '{Name}'", request.Name);
                return TypedResults.BadRequest("TTS synthesis failed: " + ex.Message);
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.FilePath))
        {
            jingle.FilePath = request.FilePath;
        }
        else
        {
            return TypedResults.BadRequest("Either FilePath or TtsText must be supplied.");
        }

        var created = await jingleManager.CreateAsync(jingle);
        await workspaceManager.MarkDirtyAsync();
        // The Location header is built from the id of the entity returned by CreateAsync.
        return TypedResults.Created($"/api/jingles/{created.Id}", ToResponse(created));
    }

    /// <summary>
    /// Applies a partial update: a null request field leaves the stored value unchanged. Both
    /// validations below finish before any field is written, so an invalid request changes nothing.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> UpdateJingle(
        Guid id,
        UpdateJingleRequest request,
        AuthContext authContext,
        IJingleManager jingleManager,
        IWorkspaceManager workspaceManager,
        ITtsService ttsService,
        AppSettings appSettings,
        LicenseManager licenseManager,
        ILogger<JinglesLog> logger)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(403);

        var jingle = await jingleManager.GetByIdAsync(id);
        if (jingle is null)
            return TypedResults.NotFound();

        // The length limit and the target type are checked before any field is assigned.
        if (request.TtsText?.Length > appSettings.TtsMaxChars)
            return TypedResults.BadRequest(
                $"TTS text exceeds the configured limit ({appSettings.TtsMaxChars} characters).");
        // updateType starts from the stored type, so TargetIds sent without a TargetType keep the
        // current type. A TargetType sent without TargetIds is never parsed and has no effect.
        var updateType = jingle.LastTargetType;
        if (request.TargetIds is not null && request.TargetType is not null
            && !Enum.TryParse(request.TargetType, ignoreCase: true, out updateType))
            return TypedResults.BadRequest($"Invalid target type '{request.TargetType}'. Expected 'Players' or 'Zones'.");

        if (!string.IsNullOrWhiteSpace(request.Name))
            jingle.Name = request.Name;

        // Volume is cast to float and wrapped in Level, while the other two settings are copied
        // directly.
        if (request.Volume is { } volume)
            jingle.Volume = new Core.Domain.ValueObjects.Level((float)volume);

        if (request.DuckLevel is { } duckLevel)
            jingle.DuckLevel = duckLevel;

        if (request.FadeDurationMs is { } fadeDurationMs)
            jingle.FadeDurationMs = (int)fadeDurationMs;

        // The target list is replaced as a whole. An empty TargetIds array clears it, and a null
        // TargetIds leaves the list alone.
        if (request.TargetIds is not null)
        {
            jingle.LastTargetType = updateType;

            jingle.LastTargetIds.Clear();
            foreach (var tid in request.TargetIds)
                jingle.LastTargetIds.Add(tid);
        }

        // TTS fields only affect jingles that already have TtsText. On a file-based jingle they
        // are ignored, so an update cannot turn it into a TTS jingle.
        var anyTtsField = request.TtsText is not null || request.TtsVoiceId is not null
                       || request.TtsLanguage is not null || request.TtsProvider is not null
                       || request.TtsRate is not null;
        if (anyTtsField && !string.IsNullOrEmpty(jingle.TtsText))
        {
            // Each value falls back to the stored one, then the provider to "Windows" and the
            // voice to "". Unlike creation, no voice list is consulted here.
            var newText = request.TtsText ?? jingle.TtsText;
            var newProvider = request.TtsProvider ?? jingle.TtsProvider ?? "Windows";
            var newVoice = request.TtsVoiceId ?? jingle.TtsVoiceId ?? "";
            var newLanguage = request.TtsLanguage ?? jingle.TtsLanguage;
            var newRate = ttsService.ClampRate(newProvider, request.TtsRate ?? jingle.TtsRate);

            if (IsCloudTtsProvider(newProvider) && !licenseManager.IsEnabled(LicenseFeature.TtsCloud))
                return TypedResults.StatusCode(403);

            var newHash = ttsService.ComputeHash(newProvider, newVoice, newRate, newText);
            // Audio is regenerated only when the hash changes or the current file is missing. For
            // example, changing only TtsLanguage leaves the hash equal, so just the stored
            // language changes.
            if (newHash != jingle.TtsSynthesisHash || !File.Exists(jingle.FilePath))
            {
                try
                {
                    var claimed = request.TtsPreviewHash == newHash
                        ? ttsService.TryPromotePreview(newHash, jingle.Id, newProvider)
                        : null;
                    // A claimed preview is wrapped in a TtsSynthesisResult with the computed hash,
                    // so both branches feed the same path-replacement code below.
                    var result = claimed is not null
                        ? new Core.Domain.ValueObjects.TtsSynthesisResult { OutputPath = claimed, Hash = newHash }
                        : await ttsService.SynthesizeAsync(new Core.Domain.ValueObjects.TtsSynthesisRequest
                        {
                            Text = newText,
                            Provider = newProvider,
                            VoiceId = newVoice,
                            Rate = newRate,
                            OutputPath = ttsService.GetOutputPathForJingle(jingle.Id, newProvider),
                        });

                    // The previous file is removed only if it is non-empty, differs from the new
                    // path after full-path normalization (ignoring case), belongs to this jingle
                    // and exists. A provider change that alters the extension is one such case. A
                    // failed delete is only logged.
                    var oldPath = jingle.FilePath;
                    if (!string.IsNullOrEmpty(oldPath)
                        && !string.Equals(Path.GetFullPath(oldPath), Path.GetFullPath(result.OutputPath),
                            StringComparison.OrdinalIgnoreCase)
                        && IsOwnedTtsFile(oldPath, jingle.Id, ttsService)
                        && File.Exists(oldPath))
                    {
                        try { File.Delete(oldPath); }
                        catch (Exception deleteEx)
                        {
                            logger.LogWarning(deleteEx, "Failed to delete stale TTS file {Path}", oldPath);
                        }
                    }

                    jingle.FilePath = result.OutputPath;
                    jingle.TtsSynthesisHash = result.Hash;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to re-synthesize TTS jingle {Id}", jingle.Id);
                    return TypedResults.BadRequest("TTS synthesis failed: " + ex.Message);
                }
            }

            // These fields are stored even when no resynthesis was needed, which keeps them
            // consistent with the hash check on the next update.
            jingle.TtsText = newText;
            jingle.TtsProvider = newProvider;
            jingle.TtsVoiceId = newVoice;
            jingle.TtsLanguage = newLanguage;
            jingle.TtsRate = newRate;
        }

        // The changes were made on the instance returned by GetByIdAsync, and only MarkDirtyAsync
        // follows here.
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Needs admin rights. The owned audio file is removed before the record, and a failed file
    /// delete is only logged, so the record is still removed.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DeleteJingle(
        Guid id,
        AuthContext authContext,
        IJingleManager jingleManager,
        IWorkspaceManager workspaceManager,
        ITtsService ttsService,
        ILogger<JinglesLog> logger)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(403);

        var jingle = await jingleManager.GetByIdAsync(id);
        if (jingle is null)
            return TypedResults.NotFound();

        // Only delete files OBMENIA synthesized itself. Importing or assigning an
        // existing audio file should never have its source removed by deleting
        // the jingle that references it.
        if (!string.IsNullOrEmpty(jingle.FilePath)
            && IsOwnedTtsFile(jingle.FilePath, id, ttsService)
            && File.Exists(jingle.FilePath))
        {
            try { File.Delete(jingle.FilePath); }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to delete TTS audio at {Path}", jingle.FilePath);
            }
        }

        await jingleManager.DeleteAsync(id);
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.NoContent();
    }

    // A synthesized jingle file lives in the TTS output folder and is named
    // `<jingle.Id>.<ext>`, where the extension depends on the provider. Both
    // the directory and the file name stem must match; any other file is left alone.
    private static bool IsOwnedTtsFile(string filePath, Guid jingleId, ITtsService ttsService)
    {
        // "Windows" is passed only to locate the TTS output folder. The extension it yields is
        // irrelevant because only the directory and the file stem are compared.
        var expectedPath = ttsService.GetOutputPathForJingle(jingleId, "Windows");
        var expectedDir = Path.GetDirectoryName(Path.GetFullPath(expectedPath));
        var actualDir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.Equals(expectedDir, actualDir, StringComparison.OrdinalIgnoreCase))
            return false;

        var stem = Path.GetFileNameWithoutExtension(filePath);
        // The "N" format gives the 32 hex digits with no hyphens, so a file named from the
        // hyphenated form of the id does not match.
        return string.Equals(stem, jingleId.ToString("N"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs the operator check rather than admin. The jingle lookup comes before body validation,
    /// so an unknown id returns 404 even when the body is invalid. An empty TargetIds or an
    /// unparsable TargetType returns 400 with no body.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest, UnauthorizedHttpResult, StatusCodeHttpResult>> PlayJingle(
        Guid id,
        PlayJingleRequest request,
        AuthContext authContext,
        IJingleManager jingleManager,
        IWorkspaceManager workspaceManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireOperator())
            return TypedResults.StatusCode(403);

        var jingle = await jingleManager.GetByIdAsync(id);
        if (jingle is null)
            return TypedResults.NotFound();

        if (request.TargetIds.Length == 0)
            return TypedResults.BadRequest();

        if (!Enum.TryParse<JingleTargetType>(request.TargetType, ignoreCase: true, out var targetType))
            return TypedResults.BadRequest();

        await jingleManager.PlayAsync(id, targetType, request.TargetIds);
        await workspaceManager.MarkDirtyAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Only checks that the jingle exists before stopping it. Unlike play, it does not mark the
    /// workspace dirty.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> StopJingle(
        Guid id,
        AuthContext authContext,
        IJingleManager jingleManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireOperator())
            return TypedResults.StatusCode(403);

        var jingle = await jingleManager.GetByIdAsync(id);
        if (jingle is null)
            return TypedResults.NotFound();

        await jingleManager.StopAsync(id);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// IsTts and a non-null TtsRate both depend on TtsText being non-empty. The spread copies
    /// LastTargetIds into a new array, so the response does not share the entity's list.
    /// </summary>
    private static JingleResponse ToResponse(Jingle jingle) => new()
    {
        Id = jingle.Id,
        Name = jingle.Name,
        FilePath = jingle.FilePath,
        Volume = jingle.Volume.Value,
        DuckLevel = jingle.DuckLevel,
        FadeDurationMs = jingle.FadeDurationMs,
        LastTargetType = jingle.LastTargetType.ToString(),
        LastTargetIds = [.. jingle.LastTargetIds],
        IsTts = !string.IsNullOrEmpty(jingle.TtsText),
        TtsText = jingle.TtsText,
        TtsRate = string.IsNullOrEmpty(jingle.TtsText) ? null : jingle.TtsRate,
        TtsVoiceId = jingle.TtsVoiceId,
        TtsLanguage = jingle.TtsLanguage,
        TtsProvider = jingle.TtsProvider,
    };

    /// <summary>
    /// The match ignores case. Any other name, including "Windows" or an unknown provider, is
    /// treated as non-cloud and needs no license feature.
    /// </summary>
    private static bool IsCloudTtsProvider(string provider)
        => provider.Equals("Azure", StringComparison.OrdinalIgnoreCase)
        || provider.Equals("ElevenLabs", StringComparison.OrdinalIgnoreCase);
}
