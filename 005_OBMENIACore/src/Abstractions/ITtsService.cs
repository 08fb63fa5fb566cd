using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// TTS (Text-to-Speech) service abstraction.
/// Provides speech synthesis capabilities for Jingles and other TTS users.
/// </summary>
public interface ITtsService
{
    /// <summary>
    /// Gets a list of available TTS providers on this system.
    /// </summary>
    Task<IReadOnlyList<string>> GetAvailableProvidersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets available voices for a specific provider.
    /// </summary>
    Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(string provider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synthesises text to a WAV file. Returns the path to the generated file.
    /// </summary>
    Task<TtsSynthesisResult> SynthesizeAsync(
        TtsSynthesisRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Computes a deterministic SHA256 hash for synthesis parameters.
    /// Same parameters will always produce the same hash.
    /// </summary>
    string ComputeHash(string provider, string voiceId, float rate, string text);

    /// <summary>
    /// Snaps a rate to the provider's precision step and clamps it into the range.
    /// A value that reads back unchanged is one the provider honors — the client
    /// renders its slider detent lists from exactly this, and provider-side buckets
    /// (the compiled voice library's 7% bands) ride inside the precision.
    /// </summary>
    float ClampRate(string provider, float rate);

    /// <summary>
    /// Gets the output path for a generated jingle TTS file.
    /// Format: {ZoneName}_A_{timestamp}.wav
    /// Uses Zone A as the default target for auto-generated files.
    /// </summary>
    string GetOutputPathForJingle(Guid jingleId, string provider);

    /// <summary>
    /// Gets the output path for a temporary TTS preview file.
    /// Preview files are transient (never become library jingles) — they live
    /// in %SETTINGS_DIR%/tts-preview/ with a per-client layout prefix plus the
    /// synthesis hash, so re-running a preview for the same voice overwrites
    /// the previous one.
    /// </summary>
    string GetPreviewCachePath(string hash, string provider);

    /// <summary>
    /// Promotes a cached TTS preview file into the library by copying it to the
    /// jingle's permanent output path. The preview file is left in place so the
    /// caller can decide whether to delete it (on success) or keep it for retry.
    ///
    /// Returns the destination path on success, or null if the preview file isn't
    /// present at the given hash. Never overwrites an existing jingle output file —
    /// callers should delete the stale jingle file first if they want a replacement.
    /// </summary>
    string? TryPromotePreview(string hash, Guid jingleId, string provider);

    /// <summary>
    /// Deletes preview files older than the given age threshold. Called from
    /// the service's background loop so users don't accumulate temp WAVs that
    /// they never promoted.
    /// </summary>
    void PrunePreviewCache(TimeSpan maxAge);
}
