namespace OBMENIA.Core.Domain.Enums;

/// <summary>Why a lane stopped — surfaced to operators instead of only logged.</summary>
public enum StopReason
{
    /// <summary>
    /// No stop reason is recorded.
    /// </summary>
    None,
    /// <summary>Nothing went wrong, the user chose it.</summary>
    UserRequested,
    /// <summary>Natural end of a playlist with no repeat.</summary>
    PlaylistEnded,
    /// <summary>A streaming source dropped while playing rather than being stopped by the user.</summary>
    StreamDropped,
    /// <summary>Every track failed to load — playlist genuinely unplayable right now.</summary>
    AllTracksFailedToLoad,
    /// <summary>A single track failed to load and the source isn't retry-recoverable.</summary>
    LoadFailed,
    /// <summary>The attached process exited while capturing (<see cref="ProcessAttachmentState.Lost"/>).</summary>
    ProcessTerminated,
    /// <summary>The licence was revoked while playing — distinct from a plain credential failure.</summary>
    LicenseRevoked,
    /// <summary>The operator asked the lane to stop at the end of the track currently playing.</summary>
    StoppedAfterTrack,
    /// <summary>Another Sound Machine session took over; distinct from a login or licence problem.</summary>
    SoundMachineTakenOver,
    /// <summary>The Sound Machine session failed for a reason that is not a takeover or a licence refusal.</summary>
    SoundMachineError,
}
