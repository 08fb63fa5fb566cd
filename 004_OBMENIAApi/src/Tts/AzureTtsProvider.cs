/*
 * Synthesizes speech through Azure Speech's REST endpoints and lists the voices of a region.
 * SynthesizeAsync checks the license feature, the stored credentials and the voice ID, then looks
 * up the voice's locale in a region-keyed list cached for an hour. It builds SSML, streams the
 * RIFF response straight to the requested path, and returns the audio length in milliseconds read
 * back from the WAV header. TestConnectionAsync probes a key and region with the same voices/list
 * call, but turns each outcome into a result object instead of throwing.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Xml;
using Microsoft.Extensions.Logging;
using OBMENIA.Api.Serialization;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Tts;

/// <summary>
/// Cloud TTS provider backed by Azure Cognitive Services Speech (TTS endpoint).
/// Output is uncompressed 24 kHz 16-bit PCM wrapped in RIFF, so cached files have a
/// predictable size and are byte-verifiable without a decoder.
/// </summary>
internal sealed class AzureTtsProvider : ITtsProvider
{
    /// <summary>
    /// At 24,000 samples × 2 bytes × 1 channel this format carries 48,000 bytes per second, which
    /// is the byte-rate figure ReadWavDurationMs reads back from the header.
    /// </summary>
    private const string OutputFormat = "riff-24khz-16bit-mono-pcm";
    /// <summary>
    /// A cached list older than this is fetched again on the next lookup, even when the region is
    /// unchanged.
    /// </summary>
    private static readonly TimeSpan VoiceCacheTtl = TimeSpan.FromHours(1);

    private readonly HttpClient _http;
    private readonly ITtsKeyStore _keyStore;
    private readonly LicenseManager _licenseManager;
    private readonly ILogger<AzureTtsProvider> _logger;
    /// <summary>
    /// Guards the three cache fields below; LoadVoicesAsync reads and writes them only while
    /// holding it.
    /// </summary>
    private readonly SemaphoreSlim _voiceCacheLock = new(1, 1);
    private TtsVoice[]? _cachedVoices;
    /// <summary>
    /// Region the cached list was fetched for; credentials naming another region (compared ignoring
    /// case) force a refetch.
    /// </summary>
    private string? _cachedRegion;
    private DateTime _cachedAt;

    public AzureTtsProvider(
        HttpClient httpClient,
        ITtsKeyStore keyStore,
        LicenseManager licenseManager,
        ILogger<AzureTtsProvider> logger)
    {
        _http = httpClient;
        // HttpClient accepts a Timeout change only before its first request, so the injected
        // client must not have sent anything yet.
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA/1.0");
        _keyStore = keyStore;
        _licenseManager = licenseManager;
        _logger = logger;
    }

    public string Name => "Azure";
    public string AudioFileExtension => ".wav";
    public (float Min, float Max) SupportedRateRange => (0.5f, 2.0f);

    /// <summary>
    /// Only SynthesizeAsync checks this; listing voices and testing a connection work without the
    /// license feature.
    /// </summary>
    public bool IsAvailable => _licenseManager.IsEnabled(LicenseFeature.TtsCloud);

    public async Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(CancellationToken cancellationToken)
    {
        var creds = await _keyStore.LoadAzureAsync();
        // Missing credentials yield an empty list rather than an error.
        if (creds is null)
            return Array.Empty<TtsVoice>();
        return await LoadVoicesAsync(creds, cancellationToken);
    }

    public async Task<double> SynthesizeAsync(TtsSynthesisRequest request, CancellationToken cancellationToken)
    {
        if (!IsAvailable)
            throw new InvalidOperationException("Cloud TTS is not enabled in the current license.");

        var creds = await _keyStore.LoadAzureAsync()
            ?? throw new InvalidOperationException("Azure Speech API key is not configured.");

        if (string.IsNullOrWhiteSpace(request.VoiceId))
            throw new InvalidOperationException("Azure synthesis requires a voice ID.");

        // Resolve the voice from the (cached) list to get its locale for xml:lang;
        // an unknown voice falls back to en-US.
        var voice = await ResolveVoiceAsync(creds, request.VoiceId, cancellationToken);
        var language = voice?.Language ?? "en-US";

        var ssml = BuildSsml(language, request.VoiceId, request.Rate, request.Text);

        using var req = new HttpRequestMessage(HttpMethod.Post, BuildEndpoint(creds.Region));
        req.Headers.Add("Ocp-Apim-Subscription-Key", creds.Key);
        req.Headers.Add("X-Microsoft-OutputFormat", OutputFormat);
        req.Content = new StringContent(ssml, Encoding.UTF8, "application/ssml+xml");

        // ResponseHeadersRead returns once headers arrive, so a successful body is streamed to
        // disk without being buffered in memory first.
        using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The body carries Azure's error detail; at most 200 characters of it go into the
            // exception message.
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(
                $"Azure TTS synthesis failed: {(int)response.StatusCode} {response.ReasonPhrase}. " +
                $"{Truncate(errorBody, 200)}");
        }

        // File.Create overwrites any existing file at OutputPath. The block closes the file before
        // ReadWavDurationMs reopens it, so all bytes are flushed by then.
        await using (var fileStream = File.Create(request.OutputPath))
        {
            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await responseStream.CopyToAsync(fileStream, cancellationToken);
        }

        // Example: a 480,044-byte file has 480,000 data bytes; at 48,000 bytes per second that is
        // 10,000 ms.
        return ReadWavDurationMs(request.OutputPath);
    }

    public async Task<TtsConnectionTestResult> TestConnectionAsync(string key, string region, CancellationToken cancellationToken)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"https://{region}.tts.speech.microsoft.com/cognitiveservices/voices/list");
            req.Headers.Add("Ocp-Apim-Subscription-Key", key);
            using var response = await _http.SendAsync(req, cancellationToken);
            if (response.IsSuccessStatusCode)
                return TtsConnectionTestResult.Ok();

            _logger.LogWarning("Azure TTS test connection rejected for region {Region}: {Status} {Reason}",
                region, (int)response.StatusCode, response.ReasonPhrase);
            // Maps the common rejection codes to hints for the user; any other status is reported
            // as its code and reason phrase.
            var reason = (int)response.StatusCode switch
            {
                401 => $"The API key was rejected.",
                403 => $"The key was refused for region '{region}'. Check that the region matches the resource.",
                429 => $"Rate limit or quota exceeded. Try again shortly.",
                _ when (int)response.StatusCode >= 500 => $"Azure Speech is temporarily unavailable. Try again shortly.",
                _ => $"{(int)response.StatusCode} {response.ReasonPhrase}"
            };
            return TtsConnectionTestResult.Fail(reason);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeout, not caller cancellation.
            _logger.LogWarning("Azure TTS test connection timed out for region {Region}", region);
            return TtsConnectionTestResult.Fail("The request timed out. Check the network connection.");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Azure TTS test connection failed for region {Region}", region);
            return TtsConnectionTestResult.Fail($"Could not reach Azure Speech in region '{region}': {ex.Message}");
        }
        catch (Exception ex)
        {
            // A caller cancellation fails the filter on the first catch and lands here, so it also
            // comes back as a failed result instead of propagating.
            _logger.LogWarning(ex, "Azure TTS test connection failed for region {Region}", region);
            return TtsConnectionTestResult.Fail(ex.Message);
        }
    }

    private async Task<TtsVoice?> ResolveVoiceAsync(AzureTtsCredentials creds, string voiceId, CancellationToken ct)
    {
        var voices = await LoadVoicesAsync(creds, ct);
        // Matching ignores case, so an ID differing only in case still finds its locale; returns
        // null when no voice matches.
        return voices.FirstOrDefault(v => string.Equals(v.Id, voiceId, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<TtsVoice[]> LoadVoicesAsync(AzureTtsCredentials creds, CancellationToken ct)
    {
        // Coalesce concurrent first-call requests so the voice list isn't fetched twice.
        await _voiceCacheLock.WaitAsync(ct);
        try
        {
            // A hit needs all three conditions: a list exists, it came from the same region, and
            // it is under an hour old.
            if (_cachedVoices is not null
                && string.Equals(_cachedRegion, creds.Region, StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow - _cachedAt < VoiceCacheTtl)
            {
                return _cachedVoices;
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, $"https://{creds.Region}.tts.speech.microsoft.com/cognitiveservices/voices/list");
            req.Headers.Add("Ocp-Apim-Subscription-Key", creds.Key);
            using var response = await _http.SendAsync(req, ct);
            // A non-success status throws here; the cache keeps its previous contents and the
            // finally block still releases the lock.
            response.EnsureSuccessStatusCode();

            // A JSON null body becomes an empty array, which is cached like any other list.
            var raw = await response.Content.ReadFromJsonAsync(ApiJsonContext.Default.AzureVoiceRawArray, ct)
                      ?? Array.Empty<AzureVoiceRaw>();
            // Display name prefers LocalName, then DisplayName, then ShortName. A voice counts as
            // neural if its VoiceType says so or its ShortName ends with "Neural".
            _cachedVoices = raw.Select(v => new TtsVoice
            {
                Id = v.ShortName,
                DisplayName = v.LocalName ?? v.DisplayName ?? v.ShortName,
                Language = v.Locale,
                Gender = v.Gender,
                IsNeural = string.Equals(v.VoiceType, "Neural", StringComparison.OrdinalIgnoreCase)
                    || (v.ShortName?.EndsWith("Neural", StringComparison.OrdinalIgnoreCase) ?? false),
                Provider = "Azure"
            }).ToArray();
            _cachedRegion = creds.Region;
            _cachedAt = DateTime.UtcNow;
            return _cachedVoices;
        }
        finally
        {
            _voiceCacheLock.Release();
        }
    }

    private static string BuildEndpoint(string region) =>
        $"https://{region}.tts.speech.microsoft.com/cognitiveservices/v1";

    private static string BuildSsml(string language, string voiceId, float rate, string text)
    {
        // Azure accepts signed percent values, e.g. -10% / +20%.
        var percent = (int)Math.Round((rate - 1f) * 100f);
        // Example: rate 1.2 gives +20% and rate 0.9 gives -10%. Rounding absorbs float error such
        // as 19.9999.
        var rateAttr = percent >= 0 ? $"+{percent}%" : $"{percent}%";
        var safeText = EscapeXml(text);
        // Only the text is escaped; the language and voice ID are placed into the single-quoted
        // attributes exactly as given.
        return $"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{language}'>" +
               $"<voice name='{voiceId}'><prosody rate='{rateAttr}'>{safeText}</prosody></voice></speak>";
    }

    private static string EscapeXml(string raw)
    {
        // The extra 16 characters leave room for entity expansion before the builder has to grow.
        var sb = new StringBuilder(raw.Length + 16);
        using (var writer = XmlWriter.Create(sb, new XmlWriterSettings
        {
            ConformanceLevel = ConformanceLevel.Fragment,
            OmitXmlDeclaration = true,
        }))
        {
            // In fragment mode WriteString emits the text as content, escaping &, < and > as
            // entities, with no wrapping element or declaration.
            writer.WriteString(raw);
            // The writer buffers its output, so it must be flushed before the builder holds the
            // full escaped text.
            writer.Flush();
            return sb.ToString();
        }
    }

    /// <summary>
    /// Cuts to max characters and appends an ellipsis; strings at or under the limit are returned
    /// unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    private static double ReadWavDurationMs(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Reads the canonical 44-byte RIFF header; a shorter file yields 0.
            Span<byte> header = stackalloc byte[44];
            if (fs.Read(header) < 44)
                return 0;
            // Bytes 28–31 of the header hold the byte rate; a zero rate returns 0 rather than
            // dividing by it.
            var bytesPerSecond = BitConverter.ToUInt32(header.Slice(28, 4));
            if (bytesPerSecond == 0)
                return 0;
            // Treats everything after the 44-byte header as audio data.
            var dataSize = fs.Length - 44;
            return dataSize * 1000.0 / bytesPerSecond;
        }
        catch
        {
            // Any read failure reports a duration of 0 instead of failing a synthesis whose file
            // was already written.
            return 0;
        }
    }
}

/// <summary>Raw shape of an Azure voice list entry.</summary>
public sealed class AzureVoiceRaw
{
    /// <summary>
    /// Property names match Azure's PascalCase JSON keys; LoadVoicesAsync deserializes arrays of
    /// this type through ApiJsonContext's generated metadata.
    /// </summary>
    [JsonPropertyName("DisplayName")]
    public string? DisplayName { get; set; }
    [JsonPropertyName("LocalName")]
    public string? LocalName { get; set; }
    [JsonPropertyName("Name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("ShortName")]
    public string ShortName { get; set; } = string.Empty;
    [JsonPropertyName("Gender")]
    public string Gender { get; set; } = string.Empty;
    [JsonPropertyName("Locale")]
    public string Locale { get; set; } = string.Empty;
    [JsonPropertyName("VoiceType")]
    public string VoiceType { get; set; } = string.Empty;
}
