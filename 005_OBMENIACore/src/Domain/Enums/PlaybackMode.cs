/*
 * Playback ordering modes; Sequential is the zero value and default.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum PlaybackMode
{
    Sequential,
    RepeatOne,
    RepeatAll,
    Shuffle,
    StopAfterCurrent
}
