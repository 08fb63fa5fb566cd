namespace OBMENIA.SoundMachine.Playback;

/// <summary>Stream ids of the players.</summary>
public static class SoundMachineStream
{
    /// <summary>The player's id without hyphens (32 hex characters).</summary>
    public static string IdFor(Guid playerId) => playerId.ToString("N");
}
