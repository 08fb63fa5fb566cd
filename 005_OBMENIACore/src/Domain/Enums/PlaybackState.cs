namespace OBMENIA.Core.Domain.Enums;

public enum PlaybackState
{
    /// <summary>
    /// Standby differs from Stopped: it keeps emitting timed silence.
    /// </summary>
    Stopped,
    Playing,
    Paused,
    Buffering,
    Loading,
    Error,
    /// <summary>Player is in standby, emitting silence on its own clock so its zone
    /// processing chain keeps receiving timed frames.</summary>
    Standby,
    /// <summary>The player reached the end of what it had to play; Play resumes the stream it still holds.</summary>
    Ended
}
