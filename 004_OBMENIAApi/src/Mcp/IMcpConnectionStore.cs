using OBMENIA.McpBridge.Connection;

namespace OBMENIA.Api.Mcp
{
    /// <summary>
    /// Хранилище сведений о MCP-подключении.
    /// </summary>
    internal interface IMcpConnectionStore
    {
        /// <summary>
        /// Stores one connection info value; nothing here is returned, so consumers read it
        /// elsewhere.
        /// </summary>
        void Write(McpConnectionInfo info);
    }
}
