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
}
