namespace OBMENIA.Audio.Dsp;

/// <summary>
/// Narrow BASS surface used by the automatic gain controller, so tests can drive it with a fake.
/// </summary>
internal interface IAgcBassOps
{
    /// <summary>Starts a loudness meter on the channel; returns the meter handle.</summary>
    int StartMeter(int channel);

    /// <summary>Stops and frees the meter.</summary>
    void StopMeter(int meter);

    /// <summary>Reads the measured loudness over the given window.</summary>
    float ReadLufs(int meter, int windowMs);

    /// <summary>Sets the channel gain with a slide.</summary>
    void SetGain(int channel, float linear, int slideMs);

    /// <summary>Applies a limiter to the channel; returns the fx handle.</summary>
    int ApplyLimiter(int channel, int existingFx, float ceilingDb, float releaseMs);

    /// <summary>
    /// Detaches the limiter fx previously returned by ApplyLimiter.
    /// </summary>
    void RemoveLimiter(int channel, int fx);

    /// <summary>Resets the channel gain back to full scale.</summary>
    void ResetGain(int channel);
}
