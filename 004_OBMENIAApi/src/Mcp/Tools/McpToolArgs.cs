using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// Shared string-to-value parsing for MCP tool arguments. LLMs tend to send
/// free-form strings ("on"/"true"/"mute"), so every tool that takes a switch
/// or a speed needs the same tolerant interpretation — kept here so the tools
/// don't each reinvent it.
/// </summary>
internal static class McpToolArgs
{
    /// <summary>
    /// Parses an on/off-style argument. Returns null when the value is
    /// blank (caller substitutes its own default), and reports
    /// <paramref name="valid"/> = false for anything unrecognized.
    /// </summary>
    public static bool? ParseOnOff(string value, out bool valid)
    {
        // Starts true so blank input comes back as null with valid still true, letting callers
        // tell "not given" apart from "given but unreadable".
        valid = true;
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Invariant lowercasing after trimming makes " ON " and "on" match regardless of the
        // server culture.
        switch (value.Trim().ToLowerInvariant())
        {
            // "mute" and "muted" count as true, so for a mute switch the word names the engaged
            // state.
            case "true" or "mute" or "yes" or "on" or "enable" or "enabled" or "muted" or "1":
                return true;
            case "false" or "unmute" or "no" or "off" or "disable" or "disabled" or "unmuted" or "0":
                return false;
            default:
                // Pairs null with valid = false, unlike the blank case.
                valid = false;
                return null;
        }
    }

    /// <summary>Parses an AGC speed name; null for unrecognized input.</summary>
    public static AgcSpeed? ParseAgcSpeed(string value)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "slow": return AgcSpeed.Slow;
            case "normal": return AgcSpeed.Normal;
            case "fast": return AgcSpeed.Fast;
            default: return null;
        }
    }
}
