/*
 * Immutable description of an audio stream's sample rate, channel count, bit depth and codec.
 * Default is 44100 Hz, stereo, 16-bit PCM.
 */
namespace OBMENIA.Core.Domain.ValueObjects;

public readonly record struct AudioFormat
{
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public int BitsPerSample { get; init; }
    public string Codec { get; init; }

    public AudioFormat(int sampleRate, int channels, int bitsPerSample, string codec)
    {
        SampleRate = sampleRate;
        Channels = channels;
        BitsPerSample = bitsPerSample;
        // A null codec becomes an empty string, so this constructor never leaves Codec null.
        Codec = codec ?? string.Empty;
    }

    public static AudioFormat Default => new(44100, 2, 16, "PCM");
}
