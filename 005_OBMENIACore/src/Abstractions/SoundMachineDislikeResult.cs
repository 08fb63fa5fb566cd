namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Outcome of a SoundMachine dislike action.
/// </summary>
public sealed record SoundMachineDislikeResult(bool Blocked, bool Skipped);

/// <summary>
/// Thrown when a SoundMachine action cannot proceed.
/// </summary>
public sealed class SoundMachineException : Exception
{
    /// <summary>
    /// The session state is captured so handlers can decide on retry through IsTransient without
    /// parsing the message.
    /// </summary>
    public SoundMachineException(OBMENIA.Core.Domain.Enums.SoundMachineSessionState state,
                                 string message, Exception? inner = null)
        : base(message, inner)
    {
        State = state;
    }

    public OBMENIA.Core.Domain.Enums.SoundMachineSessionState State { get; }

    /// <summary>
    /// True for transient states that may recover on their own
    /// (WaitingForNetwork, ServiceUnavailable, NothingScheduled); false otherwise.
    /// </summary>
    public bool IsTransient => State is OBMENIA.Core.Domain.Enums.SoundMachineSessionState.WaitingForNetwork
        or OBMENIA.Core.Domain.Enums.SoundMachineSessionState.ServiceUnavailable
        or OBMENIA.Core.Domain.Enums.SoundMachineSessionState.NothingScheduled;
}

/// <summary>
/// Thrown when the user attempts an action that requires an active session but
/// the session is not in a state that permits it.
/// </summary>
public sealed class SoundMachineActionUnavailableException : InvalidOperationException
{
    public SoundMachineActionUnavailableException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown when an action cannot proceed due to the remote service's skip limit.
/// </summary>
public sealed class SoundMachineSkipNotAllowedException : InvalidOperationException
{
    /// <summary>
    /// Public constant so callers can show or compare the exact text; the limit given here is only
    /// text and enforces nothing.
    /// </summary>
    public const string SkipLimitMessage = "SoundMachine allows 6 skips per hour. Try again later.";

    public SoundMachineSkipNotAllowedException()
        : base(SkipLimitMessage)
    {
    }
}
