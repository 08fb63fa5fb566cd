/*
 * Writes a small JSON record with the product name, app version, computer ID and computer name
 * into an OBMENIA folder under the user's roaming application data, using the source-generated
 * serializer context. Every exception, from building the folder path through fetching the hardware
 * ID to writing the file, is caught and only logged at debug level, so callers never see a
 * failure.
 */
using System.Text.Json;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Serialization;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Licensing.Platform;

/// <summary>
/// Helper that writes the %APPDATA%\OBMENIA\uninstall-info.json file.
/// </summary>
public static class UninstallInfoFile
{
    public const string FileName = "uninstall-info.json";

    public static void Write(IHardwareIdProvider hwId, string appVersion, ILogger logger)
    {
        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA");
            // This creates the folder on first run and does nothing if it already exists; without
            // it, WriteAllText would throw for a missing directory.
            Directory.CreateDirectory(dataDir);
            var info = new UninstallInfo
            {
                SoftwareName = "Multi Zone Audio Player",
                AppVersion = appVersion,
                ComputerId = hwId.GetComputerId(),
                ComputerName = hwId.GetComputerName()
            };
            var json = JsonSerializer.Serialize(info, LicensingJsonContext.Default.UninstallInfo);
            // An existing file is overwritten, so the file always holds the latest write.
            File.WriteAllText(Path.Combine(dataDir, FileName), json);
            logger.LogDebug("Uninstall info file written");
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to write uninstall info file (non-fatal)");
        }
    }
}
