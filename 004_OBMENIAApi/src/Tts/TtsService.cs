using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.ValueObjects;

using System.Buffers;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
namespace OBMENIA.Api.Tts;

/// <summary>
/// In-process TTS orchestrator. Dispatches by provider name on the request,
/// clamps the rate, writes to a local cache directory, and returns the result.
/// </summary>
internal sealed class TtsService : ITtsService {
    private readonly IReadOnlyDictionary<string, ITtsProvider> _providers;
    private readonly ILogger<TtsService> _logger;
    private readonly string _outputDirectory;
    private readonly string _previewDirectory;

    public TtsService(IEnumerable<ITtsProvider> providers, ILogger<TtsService> logger) {
        // Names match case-insensitively, so "elevenlabs" and "ElevenLabs" reach the same
        // provider; two providers with the same name make ToDictionary throw at startup.
        _providers = providers.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        _logger = logger;

        _outputDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBMENIA", "tts");
        Directory.CreateDirectory(_outputDirectory);

        _previewDirectory = Path.Combine(_outputDirectory, "preview");
        Directory.CreateDirectory(_previewDirectory);
    }

    public Task<IReadOnlyList<string>> GetAvailableProvidersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>(_providers.Values
            .Where(p => p.IsAvailable)
            .Select(p => p.Name)
            .ToArray());

    public Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(string provider, CancellationToken cancellationToken = default) {
        if (!_providers.TryGetValue(provider, out var p))
            throw new InvalidOperationException($"Unknown TTS provider '{provider}'.");
        if (!p.IsAvailable)
            throw new InvalidOperationException($"TTS provider '{provider}' is not available.");
        return p.GetVoicesAsync(cancellationToken);
    }

    public async Task<TtsSynthesisResult> SynthesizeAsync(TtsSynthesisRequest request, CancellationToken cancellationToken = default) {
        if (!_providers.TryGetValue(request.Provider, out var p))
            throw new InvalidOperationException($"Unknown TTS provider '{request.Provider}'.");
        if (!p.IsAvailable)
            throw new InvalidOperationException($"TTS provider '{request.Provider}' is not available.");

        // The OutputPath must include a directory part; a bare file name makes GetDirectoryName
        // return an empty string, and CreateDirectory throws on it.
        Directory.CreateDirectory(Path.GetDirectoryName(request.OutputPath)!);

        // Clamp the rate to the provider's supported range. A generic
        // rate setting can produce values a provider does not accept
        // (ElevenLabs caps at 1.2).
        var clampedRate = ClampRate(request.Provider, request.Rate);
        // The request is copied only when the rate actually changed, so providers receive an
        // in-range rate.
        if (clampedRate != request.Rate) {
            request = request with { Rate = clampedRate };
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var durationMs = await p.SynthesizeAsync(request, cancellationToken);
        sw.Stop();

        var info = new FileInfo(request.OutputPath);
        // The hash uses the clamped rate, so requests of 1.5 and 1.2 for ElevenLabs share one
        // cache entry.
        var hash = ComputeHash(request.Provider, request.VoiceId, clampedRate, request.Text);

        _logger.LogInformation(
            "TTS synthesis complete: provider={Provider} voice={Voice} bytes={Bytes} audioMs={AudioMs} wallMs={WallMs}",
            request.Provider, request.VoiceId, info.Length, durationMs, sw.ElapsedMilliseconds);

        return new TtsSynthesisResult {
            OutputPath = request.OutputPath,
            Hash = hash,
            DurationMs = (int)durationMs,
            Bytes = info.Length
        };
    }

    /// <summary>
    /// Clamps <paramref name="rate"/> to the requested provider's supported
    /// range (e.g. ElevenLabs 0.7–1.2). Returns the input unchanged for
    /// providers that aren't registered.
    /// </summary>
    public float ClampRate(string provider, float rate) {
        if (!_providers.TryGetValue(provider, out var p)) return rate;
        return Math.Clamp(rate, p.SupportedRateRange.Min, p.SupportedRateRange.Max);
    }

    /// <summary>
    /// Computes the cache hash for the given request. The cache hash uniquely
    /// identifies the produced audio bytes — anything that could change the
    /// audio (provider, voice, rate, or the text itself) must be encoded here.
    /// </summary>
    public string ComputeHash(string provider, string voiceId, float rate, string text) {
        // F3 with the invariant culture gives a fixed form such as "1.200" whatever the locale, so
        // the same request hashes the same everywhere; rates differing only beyond three decimals
        // collide.
        var raw = $"{provider}|{voiceId}|{rate.ToString("F3", CultureInfo.InvariantCulture)}|{text}";
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hashBytes = SHA256.HashData(bytes);
        // Hex-encode into a pooled buffer.
        var buf = ArrayPool<char>.Shared.Rent(hashBytes.Length * 2);
        try {
            for (var i = 0; i < hashBytes.Length; i++) {
                var b = hashBytes[i];
                buf[i * 2]     = HexChar(b >> 4);
                buf[i * 2 + 1] = HexChar(b & 0x0F);
            }
            return new string(buf, 0, hashBytes.Length * 2);
        } finally {
            ArrayPool<char>.Shared.Return(buf);
        }
    }

    /// <summary>
    /// Where a freshly-synthesized jingle lives permanently — keyed by the
    /// jingle's ID, separate from the preview cache. Provider chooses the extension.
    /// </summary>
    public string GetOutputPathForJingle(Guid jingleId, string provider) {
        // Unregistered providers fall back to ".wav", so the path is still built.
        var extension = _providers.TryGetValue(provider, out var p) ? p.AudioFileExtension : ".wav";
        return Path.Combine(_outputDirectory, $"{jingleId:N}{extension}");
    }

    /// <summary>
    /// Where a preview synthesis result lands. Staging the audio here (rather than
    /// in a fresh temp file per request) means repeat previews of the same text +
    /// voice + rate hit disk instead of synthesizing again.
    /// </summary>
    public string GetPreviewCachePath(string hash, string provider) {
        var extension = _providers.TryGetValue(provider, out var p) ? p.AudioFileExtension : ".wav";
        return Path.Combine(_previewDirectory, hash + extension);
    }

    /// <summary>
    /// If a preview for this cache key is already on disk, copies it to the
    /// jingle's permanent output path and returns that path. Returns null when
    /// there's no cached preview — caller should synthesize and cache fresh.
    ///
    /// <para><b>IOException fallback:</b> if the copy fails (disk read-only,
    /// permissions changed between the existence check and the copy, or disk
    /// full), returns <c>null</c> rather than propagating the exception, so the
    /// caller can fall through to a fresh synthesis. The exception is still
    /// logged at Warning so the failure is visible in diagnostics.</para>
    /// </summary>
    public string? TryPromotePreview(string hash, Guid jingleId, string provider) {
        var preview = GetPreviewCachePath(hash, provider);
        // The existence check and the copy can race with pruning; the catches below turn that case
        // into a fresh synthesis.
        if (!File.Exists(preview)) return null;

        var final = GetOutputPathForJingle(jingleId, provider);
        try {
            // Overwrite lets a retried promotion replace an earlier jingle file with the same ID.
            File.Copy(preview, final, overwrite: true);
            return final;
        } catch (IOException ex) {
            _logger.LogWarning(ex, "Failed to promote cached preview {Hash}; will re-synthesize", hash);
            return null;
        } catch (UnauthorizedAccessException ex) {
            _logger.LogWarning(ex, "Failed to promote cached preview {Hash}; will re-synthesize", hash);
            return null;
        }
    }

    /// <summary>
    /// Removes preview-cache files older than <paramref name="maxAge"/>.
    /// </summary>
    public void PrunePreviewCache(TimeSpan maxAge) {
        var cutoff = DateTime.UtcNow - maxAge;
        DirectoryInfo dir;
        try {
            dir = new DirectoryInfo(_previewDirectory);
            if (!dir.Exists) return;
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Could not open the TTS preview cache for pruning");
            return;
        }
        foreach (var file in dir.EnumerateFiles()) {
            // Files written exactly at the cutoff are deleted; only newer ones are kept.
            if (file.LastWriteTimeUtc > cutoff) continue;
            // Per-file failures are logged and skipped so one locked file does not stop the rest
            // of the prune.
            try { file.Delete(); } catch (Exception ex) {
                _logger.LogDebug(ex, "Could not prune preview {Path}", file.FullName);
            }
        }
    }

    /// <summary>
    /// Produces lowercase hex, so hashes and preview file names stay in one consistent case.
    /// </summary>
    private static char HexChar(int nibble) =>
        (char)(nibble < 10 ? '0' + nibble : 'a' + (nibble - 10));
}
