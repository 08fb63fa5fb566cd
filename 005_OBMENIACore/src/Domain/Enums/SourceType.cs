namespace OBMENIA.Core.Domain.Enums;

// Capture sources are SourceType.Input (any WASAPI device) and SourceType.ProcessLoopback
// (one Windows app's own mix).
public enum SourceType
{
    /// <summary>
    /// Where a lane's audio comes from.
    /// </summary>
    Playlist,
    Input,
    Loopback,
    ProcessLoopback,
    AirPlay,
    /// <summary>A Sound Machine network feed (a station, the full mix, or the scheduled program).</summary>
    SoundMachine
}
