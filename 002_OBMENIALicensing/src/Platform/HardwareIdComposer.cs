using System.Security.Cryptography;
using System.Text;

namespace OBMENIA.Licensing.Platform;

/// <summary>
/// Composes and normalizes hardware identifiers for license binding.
/// </summary>
public static class HardwareIdComposer
{
    /// <summary>
    /// Computes a stable hardware fingerprint.
    ///
    /// 1. When the baseboard serial is a placeholder and a valid MachineGuid
    ///    (HKLM\SOFTWARE\Microsoft\Cryptography) is supplied, the MachineGuid is used.
    /// 2. Otherwise the Baseboard+CPU concatenation is used.
    ///
    /// Final output is a 64-char lowercase hex SHA256 hash. The raw input
    /// (MachineGuid, or "BB:CPU" pair) is NEVER exposed in plain text.
    /// <paramref name="processorId"/> is ignored in the MachineGuid path.
    /// </summary>
    public static string Compose(string baseboardSerial, string processorId, string? machineGuid)
    {
        // The MachineGuid path is taken only when the board serial is a placeholder and the GUID
        // parses and is non-empty; otherwise both hardware values are used, so a null GUID never
        // fails. The "machine-guid:" prefix keeps this input apart from any "board:cpu" input.
        var rawId = IsPlaceholder(baseboardSerial) && TryParseMachineGuid(machineGuid, out var guid)
            ? $"machine-guid:{guid:D}"
            : LegacyValue(baseboardSerial, "baseboard") + ":" + LegacyValue(processorId, "cpu");

        // UTF-8 bytes of the raw ID go into SHA-256; the 32-byte digest becomes 64 lowercase hex
        // characters, so the raw serials never leave this method.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rawId));
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Checks if a serial value is one of the known OEM/DMI placeholder strings.
    ///
    /// Many systems (OEM boards, generic motherboards, VMs) return placeholder strings
    /// instead of a real serial number. This check normalizes the input (lowercase,
    /// strip whitespace/punctuation) before comparing against the placeholder blocklist
    /// and checking for uniform strings of identical characters.
    /// </summary>
    public static bool IsPlaceholder(string? serial)
    {
        // Normalizing first means " To Be Filled By O.E.M. " and "tobefilledbyoem" compare equal;
        // null becomes empty.
        var normalized = Normalize(serial);

        // Empty after normalization -> not a real serial
        if (normalized.Length == 0)
        {
            return true;
        }

        // Check against the known placeholder blocklist
        if (Placeholders.Contains(normalized))
        {
            return true;
        }

        // All identical chars (e.g. "aaaa", "00000000") -> placeholder
        if (normalized.All(c => c == normalized[0]))
        {
            // Catches fillers like "0000" and also any single-character serial.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Normalizes a serial for comparison: lowercase, strip non-alphanumeric.
    /// </summary>
    private static string Normalize(string? value) =>
        value is null ? string.Empty
        : new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Returns a safe legacy value. When the raw value is a known WMI placeholder or empty,
    /// returns a descriptive fallback alias so the hash is deterministic across reboots
    /// without exposing the placeholder text as a hash input.
    /// </summary>
    private static string LegacyValue(string? value, string fallbackAlias)
    {
        // LegacyValue only trims; it does not use the placeholder set, so a serial such as "None"
        // still feeds the hash as-is on this path. A null or empty CPU ID becomes "unknown-cpu",
        // so the hash stays stable while the query keeps failing.
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)
            || trimmed.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Default string", StringComparison.OrdinalIgnoreCase))
        {
            return "unknown-" + fallbackAlias;
        }

        return trimmed;
    }

    /// <summary>
    /// Guid.Empty is refused so an all-zero MachineGuid falls back to the hardware values.
    /// </summary>
    private static bool TryParseMachineGuid(string? value, out Guid guid) =>
        Guid.TryParse(value?.Trim(), out guid) && guid != Guid.Empty;

    /// <summary>
    /// Normalized (lowercase alphanumeric) placeholder strings that indicate
    /// a hardware serial is unreliable, unset, or a VM artifact.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal)
    {
        // Standard OEM / DMI placeholders
        "tobefilledbyoem",
        "defaultstring",
        "default",
        "none",
        "na",
        "notapplicable",
        "notavailable",
        "notspecified",
        "notdefined",
        "unknown",
        "oem",
        "invalid",
        "empty",
        "null",
        "serial",
        "serialnumber",
        "baseboardserialnumber",
        "boardserialnumber",
        "type2boardserialnumber",
        "systemserialnumber",
        "chassisserialnumber",

        // Common filler / placeholder strings seen on cheap / generic boards
        "12345678",
        "123456789",
        "1234567890",
        "0123456789",
    };
}
