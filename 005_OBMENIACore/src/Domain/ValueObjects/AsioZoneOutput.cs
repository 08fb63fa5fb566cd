namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// A zóna hangja a lokális hangkártyán (ASIO): mely eszköz-csatornákra
/// megy a zóna kimenete.
/// </summary>
/// <param name="ChannelIndex">0 alapú eszköz-csatorna (stereo esetén az első).</param>
/// <param name="MixerHandle">A mixer stream natív handle-je.</param>
/// <param name="IsStereo">2 csatornás-e (false = mono).</param>
public sealed record AsioZoneOutput(int ChannelIndex, int MixerHandle, bool IsStereo)
{
    /// <summary>
    /// Stereo takes the next channel too; for example, ChannelIndex 4 gives [4, 5]. Mono gives [4].
    /// </summary>
    public int[] Channels => IsStereo ? [ChannelIndex, ChannelIndex + 1] : [ChannelIndex];
}
