/*
 * Turns a position and a length in seconds into a whole percent, rounded half away from zero and
 * clamped to 0–100; NaN or a non-positive length gives 0.
 */
namespace OBMENIA.Core.Utils;

/// <summary>
/// Playback progress helpers for sound machines.
/// </summary>
public static class SoundMachineProgress
{
    public static int Percent(double positionSeconds, double durationSeconds)
    {
        if (double.IsNaN(positionSeconds) || double.IsNaN(durationSeconds) || durationSeconds <= 0)
        {
            return 0;
        }

        return Math.Clamp((int)Math.Round(positionSeconds / durationSeconds * 100.0, MidpointRounding.AwayFromZero), 0, 100);
    }
}
