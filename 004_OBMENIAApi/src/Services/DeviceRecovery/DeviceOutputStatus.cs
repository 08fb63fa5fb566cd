using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services.DeviceRecovery;

/// <summary>
/// The dock badge's view of one device's output.
///
/// <list type="table">
/// <listheader><term>State</term><description>Meaning</description></listheader>
/// <item><term><c>Running</c></term><description>The output is running — audio flowing. <c>openError</c> is not consulted here: running wins.</description></item>
/// <item><term><c>Busy</c></term><description><c>openError == BASS_ERROR_ALREADY</c> and no audio flowing — another client holds the endpoint.</description></item>
/// <item><term><c>NotRunning</c></term><description>The normal idle state, and anything unrecognised; ready to start on play.</description></item>
/// <item><term>null</term><description>Not a WASAPI device, or a device with no zones.</description></item>
/// </list>
/// </summary>
internal static class DeviceOutputStatus
{
    // BASS_ERROR_ALREADY: another client already holds the endpoint.
    private const int BassErrorBusy = 46;

    /// <summary>
    /// The checks run in this order: non-WASAPI and zoneless devices return null before the running
    /// state is looked at, and a running output hides any open error.
    /// </summary>
    public static string? For(Device device, bool isRunning, int? openError)
    {
        if (device.DeviceType != DeviceType.Wasapi)
        {
            return null;
        }

        if (device.Zones.Count == 0)
        {
            return null;
        }

        if (isRunning)
        {
            return "Running";
        }

        // A null openError, or any code other than 46, counts as NotRunning.
        return openError == BassErrorBusy ? "Busy" : "NotRunning";
    }
}
