namespace OBMENIA.Core.Domain.Enums;

/// <summary>
/// One lane's state while capturing a single process's audio.
/// </summary>
public enum ProcessAttachmentState
{
    /// <summary>No target process configured for this lane.</summary>
    Idle,
    /// <summary>Target set; waiting for the process to be found or capture to start.</summary>
    Attaching,
    /// <summary>Process attached and loopback capture running.</summary>
    Captured,
    /// <summary>Capture was running but the target process exited.</summary>
    Lost,
    /// <summary>Capture failed to start or encountered an unrecoverable error.</summary>
    Error
}
