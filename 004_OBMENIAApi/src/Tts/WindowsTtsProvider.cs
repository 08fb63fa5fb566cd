/*
 * Turns a request's text into speech with the WinRT SpeechSynthesizer, writes the audio to the
 * request's output path as WAV, then reads that file's header back to report its length in
 * milliseconds. Every public entry point first checks IsAvailable; voice listing degrades to an
 * empty list, while synthesis throws.
 */
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using OBMENIA.Core.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Api.Tts;

/// <summary>
/// Windows OneCore TTS via WinRT <c>SpeechSynthesizer</c>.
/// Only the flat text of a request is synthesized; SSML is not passed to the synthesizer.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
internal sealed class WindowsTtsProvider : ITtsProvider
{
    private readonly ILogger<WindowsTtsProvider> _logger;

    public WindowsTtsProvider(ILogger<WindowsTtsProvider> logger)
    {
        _logger = logger;
    }

    public string Name => "Windows";

    public string AudioFileExtension => ".wav";

    /// <summary>Range that SpeechSynthesizer.Options.SpeakingRate is clamped to.</summary>
    public (float Min, float Max) SupportedRateRange => (0.5f, 2.0f);

    public bool IsAvailable => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0);

    public Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(CancellationToken cancellationToken)
    {
        // Unlike SynthesizeAsync, an unsupported OS yields an empty voice list instead of an
        // exception.
        if (!IsAvailable)
        {
            return Task.FromResult<IReadOnlyList<TtsVoice>>(Array.Empty<TtsVoice>());
        }

        try
        {
            var voices = SpeechSynthesizer.AllVoices
                .Select(v => new TtsVoice
                {
                    Id = v.Id,
                    DisplayName = v.DisplayName,
                    Language = v.Language ?? "",
                    Gender = v.Gender.ToString(),
                    Provider = Name,
                    IsNeural = false,
                })
                .ToArray();

            return Task.FromResult<IReadOnlyList<TtsVoice>>(voices);
        }
        catch (Exception ex)
        {
            // An enumeration failure is logged and reported as having no voices, so callers see
            // the same result as on an unsupported OS.
            _logger.LogError(ex, "Failed to enumerate Windows TTS voices");
            return Task.FromResult<IReadOnlyList<TtsVoice>>(Array.Empty<TtsVoice>());
        }
    }

    public async Task<double> SynthesizeAsync(TtsSynthesisRequest request, CancellationToken cancellationToken)
    {
        if (!IsAvailable)
        {
            throw new PlatformNotSupportedException("Windows TTS requires Windows 10 19041+.");
        }

        using var synth = new SpeechSynthesizer();

        // The voice Id is matched case-insensitively; an unknown Id does not fail the request but
        // falls back to the synthesizer's default voice.
        if (!string.IsNullOrWhiteSpace(request.VoiceId))
        {
            var voice = SpeechSynthesizer.AllVoices
                .FirstOrDefault(v => string.Equals(v.Id, request.VoiceId, StringComparison.OrdinalIgnoreCase));
            if (voice is not null)
            {
                synth.Voice = voice;
            }
            else
            {
                _logger.LogWarning("Voice '{VoiceId}' not found; using default", request.VoiceId);
            }
        }

        // For example, a requested rate of 3.0 becomes 2.0 and 0.2 becomes 0.5.
        synth.Options.SpeakingRate = Math.Clamp(request.Rate, SupportedRateRange.Min, SupportedRateRange.Max);

        using IRandomAccessStream stream = await synth.SynthesizeTextToStreamAsync(request.Text).AsTask(cancellationToken);

        // The duration is read from the written file, so the copy must finish and close the file
        // before the header is parsed.
        await CopyStreamToFileAsync(stream, request.OutputPath, cancellationToken);
        return ReadWavDurationMs(request.OutputPath);
    }

    private static async Task CopyStreamToFileAsync(IRandomAccessStream stream, string path, CancellationToken ct)
    {
        await using var fileStream = File.Create(path);
        // Reading from position 0 takes the whole synthesized stream, whatever position the stream
        // was left at.
        using var input = stream.GetInputStreamAt(0).AsStreamForRead();
        await input.CopyToAsync(fileStream, ct);
    }

    /// <summary>
    /// Duration is computed from the 44-byte WAV header as
    /// (data bytes ÷ byte-rate) × 1000. Returns 0 when the file cannot be read.
    /// </summary>
    private static double ReadWavDurationMs(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> header = stackalloc byte[44];
            if (fs.Read(header) < 44)
            {
                return 0;
            }

            // In the standard WAV header, bytes 28–31 hold the byte rate, the number of audio
            // bytes per second.
            uint byteRate = BitConverter.ToUInt32(header.Slice(28, 4));
            if (byteRate == 0)
            {
                return 0;
            }

            // Everything after the first 44 bytes counts as audio: a 64,044-byte file with a byte
            // rate of 32,000 gives 64,000 × 1000 ÷ 32,000 = 2,000 ms.
            long dataBytes = fs.Length - 44;
            return dataBytes * 1000.0 / byteRate;
        }
        catch
        {
            return 0;
        }
    }
}
