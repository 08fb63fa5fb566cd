using System.Collections.Concurrent;
using ModelContextProtocol.Server;

namespace OBMENIA.Api.Mcp;

/// <summary>
/// The MCP sessions currently running on the Streamable HTTP transport; the session handler adds a
/// session when it starts and removes it when it ends. Thread-safe.
/// </summary>
public sealed class McpSessionTracker
{
    private readonly ConcurrentDictionary<McpServer, byte> _sessions = new();

    public void Add(McpServer session) => _sessions.TryAdd(session, 0);

    public void Remove(McpServer session) => _sessions.TryRemove(session, out _);

    /// <summary>A snapshot of the running sessions.</summary>
    public IReadOnlyCollection<McpServer> ActiveSessions => _sessions.Keys.ToArray();
}
