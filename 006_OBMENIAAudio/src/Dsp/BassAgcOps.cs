/*
 * Wraps the BASS calls that the AGC engine makes on a player stream: a loudness meter at priority
 * 300, a DSP volume stage at 200 and a compressor used as a limiter at 100. The class holds no
 * per-stream state. Callers pass in the channel and effect handles and keep the handles that come
 * back. Failures are logged and returned as 0 or NaN, so a failed step does not throw.
 */
using ManagedBass;
using ManagedBass.Fx;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Interop;

namespace OBMENIA.Audio.Dsp;

/// <summary>
/// The BASS side of the AGC on a player stream: loudness meter (priority 300), DSP-volume gain
/// (priority 200) and a compressor used as limiter (priority 100).
/// </summary>
internal sealed class BassAgcOps : IAgcBassOps
{
    private readonly ILogger _logger;

    public const int MeterPriority = 300;
    public const int GainPriority = 200;
    public const int LimiterPriority = 100;

    private const uint VolDspAttribute = 19;
    private const uint VolDspPriorityAttribute = 20;

    public BassAgcOps(ILogger logger)
    {
        _logger = logger;
    }

    public int StartMeter(int channel)
    {
        // The 3000 matches AgcController.MaxWindowMs, the longest analysis window later read back
        // through ReadLufs.
        var meter = BassLoudAot.Start(channel, BassLoudAot.WithDuration(32768, 3000), MeterPriority);
        if (meter == 0)
            _logger.LogWarning("AGC: BASS_Loudness_Start failed on channel {Channel}: {Error}",
                channel, BassAot.ErrorGetCode());
        // A 0 return makes PlayerAgcEngine drop the tile's reading and try again on the next tick.
        return meter;
    }

    public void StopMeter(int meter) => BassLoudAot.Stop(meter);

    /// <summary>
    /// A failed level query yields NaN, which AgcController.Step gates and so holds the gain.
    /// </summary>
    public float ReadLufs(int meter, int windowMs)
        => BassLoudAot.GetLevel(meter, BassLoudAot.WithDuration(0, windowMs), out var lufs) ? lufs : float.NaN;

    public void SetGain(int channel, float linear, int slideMs)
    {
        // Pin the gain stage at its place in the DSP chain on every write.
        BassAot.ChannelSetAttribute(channel, VolDspPriorityAttribute, GainPriority);
        // With slideMs 0, or if the slide call fails, the value is set at once. A 250 ms tick
        // passes 250, so the gain glides across the tick.
        if (slideMs <= 0 || !BassAot.ChannelSlideAttribute(channel, VolDspAttribute, linear, (uint)slideMs))
            BassAot.ChannelSetAttribute(channel, VolDspAttribute, linear);
    }

    public int ApplyLimiter(int channel, int existingFx, float ceilingDb, float releaseMs)
    {
        // Reusing the existing effect means a changed ceiling or release only rewrites parameters
        // instead of stacking compressors.
        var fx = existingFx != 0
            ? existingFx
            : Bass.ChannelSetFX(channel, EffectType.Compressor, LimiterPriority);
        if (fx == 0)
        {
            _logger.LogWarning("AGC: failed to add limiter on channel {Channel}: {Error}", channel, Bass.LastError);
            return 0;
        }

        // 20:1 ratio with a fast attack: near brick-wall limiting at the ceiling.
        var ok = Bass.FXSetParameters(fx, new CompressorParameters
        {
            fThreshold = ceilingDb,
            fRatio = 20f,
            fAttack = 0.01f,
            fRelease = releaseMs,
            fGain = 0f,
            lChannel = ManagedBass.FXChannelFlags.All,
        });
        if (!ok)
        {
            _logger.LogWarning("AGC: failed to set limiter parameters on channel {Channel}, fx {Fx}: {Error}",
                channel, fx, Bass.LastError);
            // Removing the effect here keeps a 0 return from leaving an unconfigured compressor on
            // the channel.
            Bass.ChannelRemoveFX(channel, fx);
            return 0;
        }

        return fx;
    }

    public void RemoveLimiter(int channel, int fx)
    {
        if (fx != 0)
            Bass.ChannelRemoveFX(channel, fx);
    }

    /// <summary>
    /// Linear 1 is 0 dB, so the stream is back at unity gain.
    /// </summary>
    public void ResetGain(int channel)
        => BassAot.ChannelSetAttribute(channel, VolDspAttribute, 1f);
}
