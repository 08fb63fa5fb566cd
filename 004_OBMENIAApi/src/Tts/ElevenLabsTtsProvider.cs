using System.Net.Http.Json;
using OBMENIA.Api.Serialization;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Services;

using System.Text.Json;
namespace OBMENIA.Api.Tts;

/// <summary>
/// Cloud TTS via the ElevenLabs API. Requires a license with cloud TTS enabled.
/// API key supplied via <see cref="ITtsKeyStore"/>.
/// </summary>
internal sealed class ElevenLabsTtsProvider : ITtsProvider {
    /// <summary>
    /// ElevenLabs voices change rarely (a user clones/deletes a voice
    /// occasionally), and the shared /voices call underlies the voice list.
    /// An hour-long cache means a lookup pays for that round-trip at most once
    /// per hour, not once per request.
    /// </summary>
    private static readonly TimeSpan VoiceCacheTtl = TimeSpan.FromHours(1);

    private const string ApiBase = "https://api.elevenlabs.io";
    private const string ModelId = "eleven_multilingual_v2";
    private const string OutputFormat = "mp3_44100_128";

    private readonly HttpClient _http;
    private readonly ITtsKeyStore _keyStore;
    private readonly LicenseManager _licenseManager;
    private readonly ILogger<ElevenLabsTtsProvider> _logger;

    /// <summary>Cached voice list + timestamp. Single-flight via _voiceCacheLock.</summary>
    private TtsVoice[]? _cachedVoices;
    private DateTime _cachedAt;
    private readonly SemaphoreSlim _voiceCacheLock = new(1, 1);

    public ElevenLabsTtsProvider(
        HttpClient httpClient,
        ITtsKeyStore keyStore,
        LicenseManager licenseManager,
        ILogger<ElevenLabsTtsProvider> logger) {
        _http = httpClient;
        // Every request shares this 30-second limit; a timeout shows up as TaskCanceledException
        // while the caller's token is still live, which TestConnectionAsync reports as a timeout.
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA/1.0");
        _keyStore = keyStore;
        _licenseManager = licenseManager;
        _logger = logger;
    }

    public string Name => "ElevenLabs";
    public string AudioFileExtension => ".mp3";

    /// <summary>
    /// ElevenLabs's <c>voice_settings.speed</c> is documented to accept 0.7–1.2
    /// for multilingual models (see
    /// <c>https://elevenlabs.io/docs/models/eleven-multilingual-v2</c>).
    /// </summary>
    public (float Min, float Max) SupportedRateRange => (0.7f, 1.2f);

    public bool IsAvailable =>
        _licenseManager.IsEnabled(LicenseFeature.TtsCloud);

    public async Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(CancellationToken cancellationToken) {
        var cfg = await _keyStore.LoadElevenLabsAsync();
        // No stored key yields an empty list rather than an error, so voice lists stay usable
        // before setup.
        if (cfg == null) return [];

        return await LoadVoicesAsync(cfg.Key, cancellationToken);
    }

    public async Task<double> SynthesizeAsync(TtsSynthesisRequest request, CancellationToken cancellationToken) {
        if (!IsAvailable)
            throw new InvalidOperationException("Cloud TTS is not enabled in the current license.");

        var cfg = await _keyStore.LoadElevenLabsAsync()
            ?? throw new InvalidOperationException("ElevenLabs API key is not configured.");

        if (string.IsNullOrWhiteSpace(request.VoiceId))
            throw new InvalidOperationException("ElevenLabs synthesis requires a voice ID.");

        // ElevenLabs caps speed at 1.2 — match the supported range.
        var speed = Math.Clamp(request.Rate, SupportedRateRange.Min, SupportedRateRange.Max);

        // The voice ID is escaped because it is placed in the URL path.
        var url = $"{ApiBase}/v1/text-to-speech/{Uri.EscapeDataString(request.VoiceId)}?output_format={OutputFormat}";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("xi-api-key", cfg.Key);
        req.Content = JsonContent.Create(new ElevenLabsSynthesisRequest {
            Text = request.Text,
            ModelId = ModelId,
            VoiceSettings = new ElevenLabsVoiceSettings {
                Speed = speed
            }
        }, OBMENIA.Api.Serialization.ApiJsonContext.Default.ElevenLabsSynthesisRequest);

        // ResponseHeadersRead lets the audio body stream straight into the file instead of being
        // buffered in memory first.
        using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode) {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"ElevenLabs synthesis failed: {(int)response.StatusCode} {response.ReasonPhrase}. {Truncate(body, 200)}");
        }

        // The output file is created only after a success status, so a rejected request never
        // truncates an existing file at OutputPath.
        await using var fileStream = File.Create(request.OutputPath);
        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await responseStream.CopyToAsync(fileStream, cancellationToken);

        // ElevenLabs doesn't return duration in the response — caller may compute it from the audio file if needed
        return 0;
    }

    public async Task<TtsConnectionTestResult> TestConnectionAsync(string key, CancellationToken cancellationToken) {
        try {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/v1/voices");
            req.Headers.Add("xi-api-key", key);
            using var response = await _http.SendAsync(req, cancellationToken);

            if (response.IsSuccessStatusCode) {
                return TtsConnectionTestResult.Ok();
            }

            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogWarning(
                "ElevenLabs test connection rejected: {Status} {Reason}. {Body}",
                (int)response.StatusCode, response.ReasonPhrase, Truncate(errorBody, 300));

            // ElevenLabs returns {"detail":{"status":"...","message":"..."}} for
            // most errors and {"detail":"…"} for a few. Pull a human-readable
            // message out when present so the UI shows "Invalid API key" rather
            // than a raw JSON blob.
            var apiMessage = ExtractErrorMessage(errorBody);

            // A message from the API body wins over every generic text, so a rejected key shows
            // the service's own wording.
            var message = response.StatusCode switch {
                System.Net.HttpStatusCode.Unauthorized
                  or System.Net.HttpStatusCode.Forbidden => apiMessage ?? "The API key was rejected.",
                System.Net.HttpStatusCode.TooManyRequests => apiMessage ?? "Rate limit or quota exceeded. Try again shortly.",
                _ when (int)response.StatusCode >= 500 => apiMessage ?? "ElevenLabs is temporarily unavailable. Try again shortly.",
                _ => apiMessage ?? $"{(int)response.StatusCode} {response.ReasonPhrase}"
            };
            return TtsConnectionTestResult.Fail(message);
        } catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) {
            _logger.LogWarning("ElevenLabs test connection timed out");
            return TtsConnectionTestResult.Fail("The request timed out. Check the network connection.");
        } catch (HttpRequestException ex) {
            _logger.LogWarning(ex, "ElevenLabs test connection failed");
            return TtsConnectionTestResult.Fail("Could not reach ElevenLabs: " + ex.Message);
        } catch (Exception ex) {
            _logger.LogWarning(ex, "ElevenLabs test connection failed");
            return TtsConnectionTestResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Pulls the user-facing message out of an ElevenLabs error response body.
    /// ElevenLabs uses two shapes — both handled here:
    /// <c>{"detail": "API key is invalid.", "status": "..."}</c> and
    /// <c>{"detail": {"status": "...", "message": "API key is invalid."}}</c>.
    /// Returns null if neither shape is present (or the body isn't JSON) so the
    /// caller can fall back to a generic status message.
    /// </summary>
    private static string? ExtractErrorMessage(string body) {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("detail", out var detail)) return null;
            if (detail.ValueKind == JsonValueKind.String) {
                // GetString is null only for a JSON null; the empty-string fallback keeps Truncate
                // from receiving null.
                return Truncate(detail.GetString() ?? "", 300);
            }
            // The string check on "message" avoids GetString throwing when the field is a number
            // or object.
            if (detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String) {
                return Truncate(msg.GetString() ?? "", 300);
            }
        } catch (JsonException) {
            // Body wasn't JSON — caller falls back to status text.
        }
        return null;
    }

    private async Task<TtsVoice[]> LoadVoicesAsync(string key, CancellationToken ct) {
        await _voiceCacheLock.WaitAsync(ct);
        try {
            // The cache is checked inside the semaphore, so concurrent callers after expiry wait
            // for one /voices fetch rather than each sending their own.
            if (_cachedVoices != null && DateTime.UtcNow - _cachedAt < VoiceCacheTtl) {
                return _cachedVoices;
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/v1/voices");
            req.Headers.Add("xi-api-key", key);

            using var response = await _http.SendAsync(req, ct);
            // A failed fetch throws before the cache is touched, so a stale list is neither
            // replaced nor refreshed and the next call retries.
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<ElevenLabsVoicesResponse>(OBMENIA.Api.Serialization.ApiJsonContext.Default.ElevenLabsVoicesResponse, ct);
            var rawVoices = result?.Voices ?? [];
            // Missing labels become empty strings, so callers never see a null language or gender.
            _cachedVoices = rawVoices.Select(v => new TtsVoice {
                Id = v.VoiceId,
                DisplayName = v.Name,
                Language = v.Labels?.GetValueOrDefault("language") ?? "",
                Gender = v.Labels?.GetValueOrDefault("gender") ?? "",
                Provider = "ElevenLabs",
                IsNeural = true
            }).ToArray();
            // UtcNow keeps the age check correct across local clock or time-zone changes.
            _cachedAt = DateTime.UtcNow;
            return _cachedVoices;
        } finally {
            _voiceCacheLock.Release();
        }
    }

    /// <summary>
    /// The ellipsis is added after the cut, so a truncated result is max + 1 characters long.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}

public sealed class ElevenLabsSynthesisRequest {
    [System.Text.Json.Serialization.JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("model_id")]
    public string ModelId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("voice_settings")]
    public ElevenLabsVoiceSettings VoiceSettings { get; set; } = null!;
}

public sealed class ElevenLabsVoiceSettings {
    /// <summary>
    /// Playback speed for ElevenLabs voices. ElevenLabs accepts 0.7–1.2 for
    /// multilingual models (see the speed doc at
    /// <c>https://elevenlabs.io/docs/models/eleven-multilingual-v2</c>); the
    /// provider clamps to that range before calling, so this property simply
    /// passes the value through. Defaults to 1.0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("speed")]
    public float Speed { get; set; } = 1.0f;
}

/// <summary>Raw JSON shape returned by GET /v1/voices.</summary>
public sealed class ElevenLabsVoicesResponse {
    [System.Text.Json.Serialization.JsonPropertyName("voices")]
    public ElevenLabsVoiceRaw[] Voices { get; set; } = [];
}

/// <summary>One voice entry in the ElevenLabs /v1/voices response.</summary>
public sealed class ElevenLabsVoiceRaw {
    [System.Text.Json.Serialization.JsonPropertyName("voice_id")]
    public string VoiceId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional label dictionary; may contain "language" and "gender" keys.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("labels")]
    public Dictionary<string, string>? Labels { get; set; }
}
