using System;
using System.Threading;
using System.Threading.Tasks;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services.DeviceRecovery
{
    /// <summary>
    /// Цель авторекавери — «то, что нужно оживить».
    /// </summary>
    internal interface IDeviceRecoveryTarget
    {
        /// <summary>
        /// Ищет устройство по имени и типу. Возвращает null,
        /// если подходящего устройства нет.
        /// </summary>
        Task<RecoverableDevice?> FindAsync(
            string deviceName, DeviceType deviceType, CancellationToken ct);

        /// <summary>
        /// Endpoint устройства включён в конфигурации.
        /// </summary>
        bool IsEndpointEnabled(Guid deviceId);

        /// <summary>
        /// Recover ровно одного устройства по deviceId.
        /// </summary>
        Task<RecoverOutcome> RecoverAsync(Guid deviceId, CancellationToken ct);
    }

    /// <summary>
    /// Результат одного RecoverAsync(deviceId).
    /// </summary>
    internal enum RecoverOutcome
    {
        /// <summary>
        /// One device per call; the outcome reports only that device, not a batch.
        /// </summary>
        Recovered,
        Failed,
        /// <summary>
        /// Distinct from Failed: the device came back but with a different rate, so callers may
        /// need to react beyond retrying.
        /// </summary>
        RateChanged
    }
}
