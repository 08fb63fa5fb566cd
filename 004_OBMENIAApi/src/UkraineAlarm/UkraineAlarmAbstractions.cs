using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBMENIA.Api.UkraineAlarm
{
    /// <summary>
    /// Клиент API тревог.
    /// </summary>
    public interface IUkraineAlarmClient
    {
        /// <summary>
        /// Ключ — параметр метода.
        /// </summary>
        Task<UkraineAlarmResult<AlertSnapshot>> GetAlertsAsync(string key, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Хранилище ключа. null — ключ не задавали.
    /// </summary>
    public interface IUkraineAlarmKeyStore
    {
        /// <summary>
        /// Returns null when no key was ever set, which differs from a stored empty string.
        /// </summary>
        string? Get();
        /// <summary>
        /// Setting a key is expected to raise Changed so pollers can pick up the new key.
        /// </summary>
        void Set(string key);
        /// <summary>Вызывается при изменении ключа.</summary>
        event Action? Changed;
    }
}
