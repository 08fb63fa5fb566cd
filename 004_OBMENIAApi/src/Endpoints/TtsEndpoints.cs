/*
 * Exposes the text-to-speech HTTP API under /api/tts: listing providers and their voices,
 * reporting and changing stored cloud keys, checking a candidate key, and producing an audio
 * preview. Every handler first checks the caller's AuthContext, and the handlers that change or
 * spend cloud credentials also check the admin role and usually the TtsCloud license feature. Key
 * handlers work through an optional ITtsKeyStore. A null store reads as "no key saved" and blocks
 * writes with 400. The preview handler checks the text and voice, then synthesizes into a
 * hash-named cache file through ITtsService, reusing any existing file for identical input.
 */
namespace OBMENIA.Api.Endpoints;

using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Tts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Services;

// `IResult` (used by the preview handler signature) lives here.
#pragma warning disable IDE0005
using Microsoft.AspNetCore.Http;
#pragma warning restore IDE0005
using Microsoft.AspNetCore.Http.HttpResults;

/// <summary>
/// Text-to-speech APIs: provider enumeration, voice catalog, Azure key
/// management, synthesis test.
/// </summary>
public static class TtsEndpoints
{
    /// <summary>Maximum age of a preview cache file before it is pruned.</summary>
    private static readonly TimeSpan PreviewCacheMaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Registers all eight routes on one group, so every path here is relative to /api/tts; the
    /// Produces calls only describe responses for API metadata and do not enforce them.
    /// </summary>
    public static void MapTtsEndpoints(this IEndpointRouteBuilder app)
    {
        // The shared "TTS" tag groups these routes together in the generated API description.
        var group = app.MapGroup("/api/tts").WithTags("TTS");

        group.MapGet("providers", GetProviders)
            .WithName("GetTtsProviders")
            .WithSummary("List TTS providers and their availability")
            .Produces<TtsProviderInfo[]>();

        group.MapGet("voices", GetVoices)
            .WithName("GetTtsVoices")
            .WithSummary("List voices for a TTS provider")
            .Produces<TtsVoiceDto[]>()
            .Produces(StatusCodes.Status400BadRequest);

        // Key status needs only authentication, not admin, because it reports whether keys exist
        // without returning them.
        group.MapGet("keys/status", GetKeyStatus)
            .WithName("GetTtsKeyStatus")
            .WithSummary("Status of cloud TTS configuration (license + key presence)")
            .Produces<TtsKeyStatusResponse>();

        // Each key-changing route, and the test-connection and preview routes, also checks the
        // admin role, which is where their 403 responses come from.
        group.MapPut("keys/azure", SetAzureKey)
            .WithName("SetAzureTtsKey")
            .WithSummary("Store the Azure Speech API key + region")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden);

        group.MapDelete("keys/azure", DeleteAzureKey)
            .WithName("DeleteAzureTtsKey")
            .WithSummary("Remove the stored Azure Speech key")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden);

        group.MapPut("keys/elevenlabs", SetElevenLabsKey)
            .WithName("SetElevenLabsTtsKey")
            .WithSummary("Store the ElevenLabs API key")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden);

        group.MapDelete("keys/elevenlabs", DeleteElevenLabsKey)
            .WithName("DeleteElevenLabsTtsKey")
            .WithSummary("Remove the stored ElevenLabs key")
            .Produces(StatusCodes.Status204NoContent)
            .Produces(StatusCodes.Status403Forbidden);

        group.MapPost("test-connection", TestConnection)
            .WithName("TestTtsConnection")
            .WithSummary("Verify a candidate cloud TTS key without storing it")
            .Produces<TtsTestConnectionResponse>()
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden);

        // The declared content type is metadata only; the handler itself sends audio/mpeg for
        // ElevenLabs and audio/wav for every other provider.
        group.MapPost("preview", PreviewSynthesis)
            .WithName("PreviewTtsSynthesis")
            .WithSummary("Synthesize a one-off WAV preview and return the audio bytes (audio/wav)")
            .Produces(StatusCodes.Status200OK, contentType: "audio/wav")
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status403Forbidden);
    }

    private static async Task<Results<Ok<TtsProviderInfo[]>, UnauthorizedHttpResult>> GetProviders(
        AuthContext authContext,
        ITtsService ttsService,
        ITtsKeyStore? keyStore,
        LicenseManager licenseManager)
    {
        // A true result from RequireAuth means the request is rejected with 401 before any service
        // is touched; every handler below starts with this same check.
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        var available = await ttsService.GetAvailableProvidersAsync();
        // One license flag governs both cloud providers, so losing TtsCloud marks Azure and
        // ElevenLabs unavailable together.
        var cloudLicensed = licenseManager.IsEnabled(LicenseFeature.TtsCloud);

        // With no key store registered, the credentials stay null, so a licensed install reports
        // "no-key" rather than failing.
        var azureCreds = keyStore is null ? null : await keyStore.LoadAzureAsync();
        string? azureReason = null;
        // The license check comes first, so an unlicensed install reports "license" even when a
        // key is stored; "no-key" appears only when the license is on.
        if (!cloudLicensed)
        {
            azureReason = "license";
        }
        else if (azureCreds is null)
        {
            azureReason = "no-key";
        }

        var elevenCreds = keyStore is null ? null : await keyStore.LoadElevenLabsAsync();
        string? elevenReason = null;
        if (!cloudLicensed)
        {
            elevenReason = "license";
        }
        else if (elevenCreds is null)
        {
            elevenReason = "no-key";
        }

        // The three entries come back in a fixed order: Windows, then Azure, then ElevenLabs.
        var info = new[]
        {
            new TtsProviderInfo
            {
                // Windows availability comes from the service's provider list, matched without
                // regard to case, and is independent of license or stored keys.
                Name = "Windows",
                IsAvailable = available.Contains("Windows", StringComparer.OrdinalIgnoreCase),
                UnavailableReason = available.Contains("Windows", StringComparer.OrdinalIgnoreCase) ? null : "Windows TTS is only available on Windows.",
            },
            new TtsProviderInfo
            {
                Name = "Azure",
                IsAvailable = cloudLicensed && azureCreds is not null,
                UnavailableReason = azureReason,
            },
            new TtsProviderInfo
            {
                Name = "ElevenLabs",
                IsAvailable = cloudLicensed && elevenCreds is not null,
                UnavailableReason = elevenReason,
            },
        };

        return TypedResults.Ok(info);
    }

    /// <summary>
    /// Returns the provider's voices mapped one-to-one into DTOs, in the order the service yields
    /// them.
    /// </summary>
    private static async Task<Results<Ok<TtsVoiceDto[]>, BadRequest, UnauthorizedHttpResult>> GetVoices(
        string provider,
        AuthContext authContext,
        ITtsService ttsService)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        // A blank or whitespace provider name is rejected before the service is called.
        if (string.IsNullOrWhiteSpace(provider))
        {
            return TypedResults.BadRequest();
        }

        try
        {
            // The service signals an unknown or unusable provider with InvalidOperationException,
            // which the catch below turns into a 400 with no body.
            var voices = await ttsService.GetVoicesAsync(provider);
            var dtos = voices.Select(v => new TtsVoiceDto
            {
                Id = v.Id,
                DisplayName = v.DisplayName,
                Language = v.Language,
                Gender = v.Gender,
                Provider = v.Provider,
                IsNeural = v.IsNeural,
            }).ToArray();
            return TypedResults.Ok(dtos);
        }
        catch (InvalidOperationException)
        {
            return TypedResults.BadRequest();
        }
    }

    private static async Task<Results<Ok<TtsKeyStatusResponse>, UnauthorizedHttpResult>> GetKeyStatus(
        AuthContext authContext,
        ITtsKeyStore? keyStore,
        LicenseManager licenseManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }

        var licenseEnabled = licenseManager.IsEnabled(LicenseFeature.TtsCloud);
        // Only whether each credential exists is returned, plus the Azure region; the key values
        // never leave this handler.
        var azureCreds = keyStore is null ? null : await keyStore.LoadAzureAsync();
        var elevenCreds = keyStore is null ? null : await keyStore.LoadElevenLabsAsync();

        return TypedResults.Ok(new TtsKeyStatusResponse
        {
            LicenseEnabled = licenseEnabled,
            AzureConfigured = azureCreds is not null,
            AzureRegion = azureCreds?.Region,
            ElevenLabsConfigured = elevenCreds is not null,
        });
    }

    /// <summary>
    /// Checks run in a fixed order: 401 unauthenticated, 403 not admin, 403 unlicensed, 400 no key
    /// store, 400 missing fields. The first failure decides the response, and nothing is saved
    /// unless every check passes.
    /// </summary>
    private static async Task<Results<NoContent, BadRequest<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> SetAzureKey(
        TtsKeyUpdateRequest request,
        AuthContext authContext,
        ITtsKeyStore? keyStore,
        LicenseManager licenseManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        // Saving needs the license, but the delete handlers below skip this check, so stored keys
        // can still be removed after TtsCloud is switched off.
        if (!licenseManager.IsEnabled(LicenseFeature.TtsCloud))
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        if (keyStore is null)
        {
            return TypedResults.BadRequest("TTS key storage is not available on this platform.");
        }
        // Azure needs both values; a request with a key but a blank region is rejected, and any
        // earlier stored pair is left unchanged.
        if (string.IsNullOrWhiteSpace(request.Key) || string.IsNullOrWhiteSpace(request.Region))
        {
            return TypedResults.BadRequest("Key and region are required.");
        }

        // Only a save that completes yields 204; an exception from the store propagates out of the
        // handler.
        await keyStore.SaveAzureAsync(request.Key, request.Region);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// No license or body check applies here, so an admin can always remove the Azure key when a
    /// key store exists.
    /// </summary>
    private static async Task<Results<NoContent, BadRequest<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> DeleteAzureKey(
        AuthContext authContext,
        ITtsKeyStore? keyStore)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        if (keyStore is null)
        {
            return TypedResults.BadRequest("TTS key storage is not available on this platform.");
        }

        await keyStore.DeleteAzureAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Follows the same check order as SetAzureKey, but only a key is required because ElevenLabs
    /// takes no region.
    /// </summary>
    private static async Task<Results<NoContent, BadRequest<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> SetElevenLabsKey(
        TtsElevenLabsKeyRequest request,
        AuthContext authContext,
        ITtsKeyStore? keyStore,
        LicenseManager licenseManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        if (!licenseManager.IsEnabled(LicenseFeature.TtsCloud))
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        if (keyStore is null)
        {
            return TypedResults.BadRequest("TTS key storage is not available on this platform.");
        }
        if (string.IsNullOrWhiteSpace(request.Key))
        {
            return TypedResults.BadRequest("Key is required.");
        }

        await keyStore.SaveElevenLabsAsync(request.Key);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Like DeleteAzureKey, this needs auth, admin and a key store, but not the license.
    /// </summary>
    private static async Task<Results<NoContent, BadRequest<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> DeleteElevenLabsKey(
        AuthContext authContext,
        ITtsKeyStore? keyStore)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        if (keyStore is null)
        {
            return TypedResults.BadRequest("TTS key storage is not available on this platform.");
        }

        await keyStore.DeleteElevenLabsAsync();
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Tries the supplied key against the chosen provider directly, without reading or writing the
    /// key store, so it works before any key is saved.
    /// </summary>
    private static async Task<Results<Ok<TtsTestConnectionResponse>, BadRequest<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> TestConnection(
        TtsTestConnectionRequest request,
        AuthContext authContext,
        AzureTtsProvider azureProvider,
        ElevenLabsTtsProvider elevenLabsProvider,
        LicenseManager licenseManager)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        // The license is checked before the body, so an unlicensed admin gets 403 even for a
        // malformed request.
        if (!licenseManager.IsEnabled(LicenseFeature.TtsCloud))
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        if (string.IsNullOrWhiteSpace(request.Key))
        {
            return TypedResults.BadRequest("Key is required.");
        }

        OBMENIA.Api.Tts.TtsConnectionTestResult result;
        // Provider names match without regard to case, so "azure" and "AZURE" both pick the Azure
        // path; any other value, including a blank one, falls to the 400 below.
        if (string.Equals(request.Provider, "Azure", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(request.Region))
            {
                return TypedResults.BadRequest("Region is required for Azure.");
            }

            // CancellationToken.None means the test runs to completion even if the client
            // disconnects.
            result = await azureProvider.TestConnectionAsync(request.Key, request.Region, CancellationToken.None);
        }
        else if (string.Equals(request.Provider, "ElevenLabs", StringComparison.OrdinalIgnoreCase))
        {
            result = await elevenLabsProvider.TestConnectionAsync(request.Key, CancellationToken.None);
        }
        else
        {
            return TypedResults.BadRequest("Only the 'Azure' and 'ElevenLabs' providers support connection tests.");
        }

        // On success the message is always null; on failure the provider's message is used, or a
        // generic hint when it supplied none.
        return TypedResults.Ok(new TtsTestConnectionResponse
        {
            Success = result.Success,
            Message = result.Success ? null : result.Message ?? "Connection failed. Check the credentials.",
        });
    }

    /// <summary>
    /// Returns IResult because the outcomes include a file, plain 400 strings, 401 and 403, which
    /// do not fit one fixed Results union.
    /// </summary>
    private static async Task<IResult> PreviewSynthesis(
        TtsPreviewRequest request,
        HttpContext httpContext,
        AuthContext authContext,
        ITtsService ttsService,
        AppSettings appSettings)
    {
        if (authContext.RequireAuth())
        {
            return TypedResults.Unauthorized();
        }
        if (authContext.RequireAdmin())
        {
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            return TypedResults.BadRequest("Text is required.");
        }
        // The limit is inclusive: with TtsMaxChars set to 500, a 500-character text passes and a
        // 501-character text is rejected.
        if (request.Text.Length > appSettings.TtsMaxChars)
        {
            return TypedResults.BadRequest($"Text exceeds the configured limit ({appSettings.TtsMaxChars} characters).");
        }

        // A blank provider falls back to Windows, so an empty request body field still produces a
        // preview.
        var provider = string.IsNullOrWhiteSpace(request.Provider) ? "Windows" : request.Provider;
        // The rate is clamped before hashing, so two requested rates that clamp to the same value
        // share one cache entry.
        var rate = ttsService.ClampRate(provider, request.Rate);

        // The voice must belong to the selected provider. An empty
        // VoiceId means "use the provider default"; a non-empty but unknown
        // VoiceId is rejected with a clean 400 so the UI can self-heal.
        string[] providerVoiceIds;
        // The voice list is loaded first so the requested voice can be checked against it; an
        // unusable provider surfaces here as a 400 carrying the service's message.
        try
        {
            var providerVoices = await ttsService.GetVoicesAsync(provider);
            providerVoiceIds = providerVoices.Select(v => v.Id).ToArray();
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }

        // An empty list would leave no default to fall back on, so it is rejected before voice
        // selection.
        if (providerVoiceIds.Length == 0)
        {
            return TypedResults.BadRequest($"Provider '{provider}' has no voices available.");
        }

        string voiceId;
        // With no VoiceId given, the first voice the service lists becomes the default.
        if (string.IsNullOrWhiteSpace(request.VoiceId))
        {
            voiceId = providerVoiceIds[0];
        }
        else if (providerVoiceIds.Contains(request.VoiceId, StringComparer.Ordinal))
        {
            // Matching is ordinal and case-sensitive, so a voice ID that differs only in letter
            // case is rejected with 400.
            voiceId = request.VoiceId;
        }
        else
        {
            return TypedResults.BadRequest($"Voice '{request.VoiceId}' is not a valid voice for provider '{provider}'. Select a voice from that provider.");
        }

        // The MIME type is chosen from the provider name alone, independent of the cache file's
        // extension.
        var contentType = string.Equals(provider, "ElevenLabs", StringComparison.OrdinalIgnoreCase)
            ? "audio/mpeg"
            : "audio/wav";

        // The hash covers provider, resolved voice, clamped rate and text, so identical input maps
        // to the same cache file and a repeat request skips synthesis.
        var hash = ttsService.ComputeHash(provider, voiceId, rate, request.Text);
        var cachePath = ttsService.GetPreviewCachePath(hash, provider);

        try
        {
            // An existing file is treated as a finished preview; the catch below deletes files
            // from failed runs so a broken file is not served later.
            if (!File.Exists(cachePath))
            {
                await ttsService.SynthesizeAsync(new TtsSynthesisRequest
                {
                    Text = request.Text,
                    Provider = provider,
                    VoiceId = voiceId,
                    Rate = rate,
                    OutputPath = cachePath,
                });
            }

            // Pruning runs on every preview request, whether the file was just synthesized or
            // found in the cache, and removes cached files older than PreviewCacheMaxAge.
            ttsService.PrunePreviewCache(PreviewCacheMaxAge);

            var bytes = await File.ReadAllBytesAsync(cachePath);
            // The hash is exposed in a response header so a client can tell which cache entry
            // produced the audio.
            httpContext.Response.Headers["X-Tts-Synthesis-Hash"] = hash;
            // The download name keeps the cache file's extension, for example preview.wav when the
            // cache path ends in .wav.
            return TypedResults.File(bytes, contentType, "preview" + Path.GetExtension(cachePath));
        }
        catch (Exception ex)
        {
            // Any failure during synthesis, pruning or reading removes the cache file so the next
            // identical request synthesizes again; a failure of this cleanup is swallowed so the
            // original error still reaches the client.
            try
            {
                if (File.Exists(cachePath))
                {
                    File.Delete(cachePath);
                }
            }
            catch
            {
                // ignore cleanup failure
            }

            // Every synthesis failure becomes a 400 carrying the exception message, not a 500.
            return TypedResults.BadRequest($"Preview synthesis failed: {ex.Message}");
        }
    }
}
