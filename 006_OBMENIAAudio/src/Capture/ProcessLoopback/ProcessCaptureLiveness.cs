using System.Diagnostics;

namespace OBMENIA.Audio.Capture.ProcessLoopback;

/// <summary>
/// Detects capture sessions that keep producing silence after the attached process exits.
/// </summary>
internal static class ProcessCaptureLiveness
{
    /// <summary>
    /// Returns true when capture targets a PID that has exited. In that state the capture
    /// may keep reporting success with empty data instead of failing.
    /// </summary>
    public static bool IsCaptureLost(uint attachedPid, bool attachedPidAlive) =>
        attachedPid != 0 && !attachedPidAlive;

    /// <summary>
    /// Same check as <see cref="IsCaptureLost(uint, bool)"/> but looks the process up itself.
    /// </summary>
    public static bool IsCaptureLost(uint attachedPid) =>
        IsCaptureLost(attachedPid, IsPidAlive(attachedPid));

    private static bool IsPidAlive(uint pid)
    {
        // PID 0 never counts as an attached process.
        if (pid == 0)
            return false;

        try
        {
            // GetProcessById throws when no such PID exists; the catch maps that to "not alive". A
            // reused PID would read as alive.
            using var process = Process.GetProcessById((int)pid);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }
}
