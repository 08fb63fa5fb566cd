/*
 * Builds the machine's hardware ID by running PowerShell Get-CimInstance queries for the baseboard
 * serial and the processor ID, then passes them to HardwareIdComposer, which hashes them. The
 * registry MachineGuid is read only when the composer judges the baseboard serial to be a
 * placeholder, because that is the only case in which Compose can use it. The first computed ID is
 * kept on the instance and returned by later calls. The computer name is always "Unknown".
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;

namespace OBMENIA.Licensing.Platform;

/// <summary>
/// Windows 11-compatible hardware ID provider.
/// Uses CIM over PowerShell (Win32_Processor / Win32_BaseBoard) instead of
/// deprecated WMIC.exe + ManagementObjectSearcher.
/// Results cached per instance (singleton after first query).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareIdProvider : IHardwareIdProvider
{
    private readonly ILogger<WindowsHardwareIdProvider> _logger;
    /// <summary>
    /// This is null until the first GetComputerId call; after that, every call returns this same
    /// string without rerunning PowerShell.
    /// </summary>
    private string? _cachedId;

    public WindowsHardwareIdProvider(ILogger<WindowsHardwareIdProvider> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public string GetComputerId()
    {
        if (_cachedId is not null)
        {
            return _cachedId;
        }

        var baseboard = QueryCimProperty("Win32_BaseBoard", "SerialNumber");
        var processor = QueryCimProperty("Win32_Processor", "ProcessorId");
        // A failed query returns null, which normalizes to an empty string and so counts as a
        // placeholder; that also sends the code to the MachineGuid route.
        var usedMachineGuid = HardwareIdComposer.IsPlaceholder(baseboard);
        // When the serial is real, Compose ignores machineGuid, so the registry read is skipped.
        var machineGuid = usedMachineGuid ? ReadMachineGuid() : null;

        _cachedId = HardwareIdComposer.Compose(baseboard, processor, machineGuid);
        _logger.LogDebug(usedMachineGuid
            ? "Hardware ID generated from MachineGuid (motherboard has no serial)"
            : "Hardware ID generated from motherboard + CPU");

        return _cachedId;
    }

    /// <inheritdoc />
    public string GetComputerName()
    {
        return "Unknown";
    }

    private string? QueryCimProperty(string cimClass, string property)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -NoLogo -Command \"(Get-CimInstance {cimClass}).{property}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            process.Start();
            // Standard output is read to the end before waiting, so the child cannot stall on a
            // full pipe. If several instances exist, their values come back as separate lines and
            // are kept together.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return output.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query CIM {CimClass}.{Property}", cimClass, property);
            return null;
        }
    }

    private string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is requested explicitly, so a 32-bit process reads the native
            // Cryptography key instead of a redirected one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // This returns null when the key or value is missing or the value is not a string.
            return sub?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read MachineGuid");
            return null;
        }
    }
}
