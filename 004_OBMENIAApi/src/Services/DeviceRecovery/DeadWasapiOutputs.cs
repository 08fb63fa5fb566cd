using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services.DeviceRecovery;

/// <summary>
/// WASAPI outputs that are zone outputs but have no running output — dead endpoints.
/// <para>
/// Kept as a pure selection function so the selector is plain-xUnit testable without the audio
/// engine: the function takes a running-state probe as a parameter.
/// </para>
/// </summary>
internal static class DeadWasapiOutputs
{
    /// <summary>
    /// A device with no zones is never reported dead, the same rule that makes DeviceOutputStatus
    /// return null for it.
    /// </summary>
    public static List<Device> Find(IEnumerable<Device> devices, Func<Guid, bool> isRunning) =>
        devices.Where(d =>
            d.DeviceType == DeviceType.Wasapi &&
            d.Zones.Count > 0 &&
            !isRunning(d.Id)).ToList();
}
