using System.Security.Cryptography;
using System.Text.Json;

namespace OBMENIA.McpBridge.Connection;

/// <summary>
/// The connection record the external MCP bridge (obmenia-mcp) reads to reach this host: record format
/// version, the MCP endpoint URL and the AI account's API key (null when there is none).
/// </summary>
public sealed record McpConnectionInfo(int Version, string Url, string? ApiKey);

/// <summary>
/// The bridge's connection file: JSON, DPAPI-protected for the current user, at a fixed per-user path.
/// </summary>
public static class McpConnectionFile
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", "mcp-connection.dat");

    /// <summary>Writes the record through a temp file and a move, so a reader never sees half a file.</summary>
    public static void Write(string path, McpConnectionInfo info)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(info, JsonSerializerOptions.Web);
        var protectedBytes = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, path, overwrite: true);
    }
}
