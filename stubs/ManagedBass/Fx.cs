// Stand-in for the BASS_FX add-on of the BASS audio library (ManagedBass.Fx): the effect parameter sets the
// project configures. The stand-in keeps them on the channel; only PeakEQ is applied to the audio.
namespace ManagedBass.Fx;

public static class BassFx
{
    /// <summary>The BASS_FX version the stand-in answers for.</summary>
    public static Version Version => new(2, 4, 12, 6);
}

public sealed class CompressorParameters : IEffectParameter
{
    public float fGain, fThreshold = -15f, fRatio = 3f, fAttack = 10f, fRelease = 200f;
    public FXChannelFlags lChannel = FXChannelFlags.All;
    public EffectType FXType => EffectType.Compressor;
}

public sealed class PeakEQParameters : IEffectParameter
{
    public int lBand;
    public float fBandwidth = 1f, fQ, fCenter = 1000f, fGain;
    public FXChannelFlags lChannel = FXChannelFlags.All;
    public EffectType FXType => EffectType.PeakEQ;
}
