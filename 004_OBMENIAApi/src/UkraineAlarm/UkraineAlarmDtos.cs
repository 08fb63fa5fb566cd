namespace OBMENIA.Api.UkraineAlarm
{
    /// <summary>Уровень тревоги.</summary>
    public enum AlertLevel
    {
        /// <summary>
        /// Default value, so an uninitialized level reads as no alert.
        /// </summary>
        None,
        Yellow,
        Red
    }

    /// <summary>
    /// Состояние подсистемы UA-тревог.
    /// </summary>
    public enum UkraineAlarmState
    {
        /// <summary>
        /// Default value, so an unset state reads as not configured.
        /// </summary>
        NotConfigured,
        Idle,
        Ok,
        InvalidKey,
        RateLimited,
        Unreachable,
        Pending,
        NotLicensed
    }

    /// <summary>
    /// Причина фейла одного poll'а.
    /// </summary>
    public enum UkraineAlarmError
    {
        /// <summary>
        /// Default value meaning the poll did not fail.
        /// </summary>
        None,
        InvalidKey,
        RateLimited,
        Unreachable,
        Malformed
    }
}
