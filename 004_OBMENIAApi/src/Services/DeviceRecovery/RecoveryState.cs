namespace OBMENIA.Api.Services.DeviceRecovery
{
    /// <summary>
    /// Состояние state-машины авторекавери.
    /// </summary>
    internal enum RecoveryState
    {
        /// <summary>
        /// First member, so a default-initialized state is Idle.
        /// </summary>
        Idle,
        /// <summary>
        /// Устройство пропало. Ждём его возврата.
        /// </summary>
        WaitingForReturn,
        CheckingEndpoint,
        RecoverPending,
        Recovering,
        /// <summary>
        /// Terminal for the current attempt; further transitions depend on the machine's rules.
        /// </summary>
        GaveUp
    }

    /// <summary>
    /// Действие, которое оркестратор выполняет ВНЕ машины.
    /// <c>None</c> — изменилось только состояние.
    /// </summary>
    internal enum RecoveryActionKind
    {
        /// <summary>
        /// Default value; an action with kind None asks the orchestrator to do nothing.
        /// </summary>
        None,
        CancelPending,
        CheckEndpoint,
        Recover,
        GiveUp,
        Succeeded,
        RateChanged
    }
}
