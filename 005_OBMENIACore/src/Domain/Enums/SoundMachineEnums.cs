namespace OBMENIA.Core.Domain.Enums;

/// <summary>The upstream Sound Machine source being relayed. <see cref="Station"/> carries a mount;
/// the Mix and Schedule sources are licence-scoped and have no mount.</summary>
public enum SoundMachineSourceKind
{
    /// <summary>A regular streamed channel; its mount picks which.</summary>
    Station,
    /// <summary>The licence's mixed channel.</summary>
    Mix,
    /// <summary>The licence's dynamic schedule — the server serves whatever should be on air now.</summary>
    Schedule,
}

/// <summary>Lifetime state of the session for one Sound Machine source.</summary>
public enum SoundMachineSessionState
{
    /// <summary>
    /// No session is running for this source.
    /// </summary>
    Idle,
    /// <summary>Auth + stream URI acquisition in flight (first connect or a re-acquisition).</summary>
    Connecting,
    /// <summary>Streaming audio into whatever is consuming the source.</summary>
    Playing,
    /// <summary>Network lost; the reconnect loop is retrying.</summary>
    WaitingForNetwork,
    /// <summary>A newer session superseded this one (another device, or this one from another window).</summary>
    TakenOver,
    /// <summary>
    /// Credentials were rejected.
    /// </summary>
    AuthFailed,
    /// <summary>A different machine is using the Sound Machine account; retried in the background.</summary>
    AccountInUseElsewhere,
    /// <summary>
    /// The service could not be reached or refused for a while.
    /// </summary>
    ServiceUnavailable,
    /// <summary>No usable licence, or the service refused — retry only on an explicit operator action.</summary>
    LicenseRequired,
    /// <summary>
    /// A failure that fits none of the other states.
    /// </summary>
    Error,
    /// <summary>The server authenticated but sent no current audio — nothing scheduled on air right now.
    /// Retried like <see cref="WaitingForNetwork"/> rather than treated as a failure.</summary>
    NothingScheduled,
    /// <summary>The service refused to play on this account (validateplay said no).</summary>
    PlaybackRefused,
    /// <summary>The licence server could not broker SoundMachine credentials.</summary>
    BrokerFailed,
}

/// <summary>Rules over <see cref="SoundMachineSessionState"/>.</summary>
public static class SoundMachineSessionStates
{
    /// <summary>True for states that end the session: nothing retries them without an operator action.</summary>
    public static bool IsTerminal(SoundMachineSessionState state) => state is
        SoundMachineSessionState.TakenOver or SoundMachineSessionState.AuthFailed or
        SoundMachineSessionState.LicenseRequired or SoundMachineSessionState.Error or
        SoundMachineSessionState.PlaybackRefused or SoundMachineSessionState.BrokerFailed;
}
