using OBMENIA.McpBridge.Connection;

namespace OBMENIA.Api.Mcp;

/// <summary>
/// Process-wide DPAPI-protected write of the host connection file, reusing the
/// bridge's own file format and path so the bridge reads it unchanged.
/// </summary>
internal sealed class DpapiMcpConnectionStore : IMcpConnectionStore
{
    /// <summary>
    /// Writes to the bridge's default path in the bridge's own format, so both sides agree on the
    /// file.
    /// </summary>
    public void Write(McpConnectionInfo info)
        => McpConnectionFile.Write(McpConnectionFile.DefaultPath, info);
}
