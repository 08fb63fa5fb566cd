using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Per-process WASAPI loopback capture. One instance is shared by all process
/// bound players; the AsioIn implementation owns the actual platform
/// interaction (process enumeration + audio-graph loopback attach).
///
/// Player takeover: a session calls <see cref="TryAttach"/> when its source
/// resolves to <c>ProcessLoopback</c>, tears down with <see cref="Detach"/>,
/// and falls through to the safety path when attach returns null.
/// </summary>
public interface IProcessLoopbackCapture
{
    /// <summary>True on Windows 10 build 20348 (Win11) or newer.</summary>
    bool IsSupported { get; }

    /// <summary>Snapshot of currently-running processes that pass the audible-candidate filter.</summary>
    IReadOnlyList<ProcessInfo> EnumerateProcesses();

    /// <summary>
    /// True when the named executable is OBMENIA's own Studio/Player engine. Player takeover uses this to refuse
    /// self-capture; kept on the interface because the concrete implementation is AsioIn-only.
    /// </summary>
    bool IsSelfProcess(string exeName);

    /// <summary>
    /// Attaches WASAPI loopback to a process matching <paramref name="processName"/>.
    /// Returns null if the process isn't running, isn't audible, or attach fails for any reason.
    ///
    /// <paramref name="pidHint"/>, when non-null, disambiguates an exe name the snapshot sees
    /// twice — Teams' "Teams.exe" is one host process and the per-user MSIX "ms-teams.exe" is
    /// its worker. The worker name alone cannot find voice and video: this library has no
    /// working 3.35B process loopback (the activation succeeds silently; no stream ever
    /// binds, and no fallback can reach it), while 3.35A captures them only by naming the
    /// root PID (the capture lives in the host, not the worker). A player stores its pick as
    /// the exe name plus that PID, so a restored player re-picks the SAME root — the same PID
    /// against a live process list, else the merged tree walked down to its root, else
    /// self-heal to the exe entry. When no instance matches and no host set agrees on a
    /// root, the null-PID 3.35B attach is tried as a last resort: a legacy configuration
    /// saved before host resolution existed still restores, and <paramref name="pidHint"/>
    /// proves the named executable IS the host, so the plain attach captures exactly what
    /// it would have captured at save time — nothing broadens. Two mutually-unrelated
    /// instances of one name (the Stop-as-Admin double) have no single root and fail loud,
    /// since either could be the music — constructed instances in particular have no drive,
    /// so a root host among them is unknowable and an empty historical drive must not
    /// license the plain attach over the other host's audio.
    /// </summary>
    IProcessCaptureHandle? TryAttach(Guid playerId, string processName, uint? pidHint = null);

    /// <summary>Tears down the per-player capture. Safe when no capture is present.</summary>
    void Detach(Guid playerId);

    /// <summary>Called on player mode swap / shutdown to drop all attachments.</summary>
    void StopAll();
}
