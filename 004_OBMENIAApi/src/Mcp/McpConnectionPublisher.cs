using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.McpBridge.Connection;

namespace OBMENIA.Api.Mcp;

/// <summary>
/// Keeps the MCP connection file current while the server is listening (S17).
/// The endpoint comes from the server's actually-bound address (reported via
/// <see cref="OnServerStarted"/>); the key is read fresh on every publish so
/// AI-account key rotations land.
/// <see cref="PublishAsync"/> is guarded by <c>_gate</c> because it can be
/// run concurrently.
/// </summary>
internal sealed class McpConnectionPublisher
{
    private IUserManager Users { get; }
    private IMcpConnectionStore Store { get; }
    private Microsoft.Extensions.Logging.ILogger<McpConnectionPublisher> Logger { get; }

    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _port;

    public McpConnectionPublisher(
        IUserManager users,
        IMcpConnectionStore store,
        Microsoft.Extensions.Logging.ILogger<McpConnectionPublisher> logger)
    {
        Users = users;
        Store = store;
        Logger = logger;
    }

    /// <summary>Captures the bound port from the server's listening addresses.</summary>
    public void OnServerStarted(IEnumerable<string> addresses)
    {
        int? port = PortFromAddresses(addresses);
        if (port is null)
        {
            Logger.LogWarning("MCP connection file not published: the server reported no listening address");
            return;
        }

        // Written with Volatile so PublishAsync, which may run on another thread, reads the new
        // port.
        Volatile.Write(ref _port, port.Value);
    }

    /// <summary>Writes the connection file with the current AI-account key.
    /// Safe to call when the server isn't listening yet (writes nothing).</summary>
    public async Task PublishAsync(CancellationToken ct = default)
    {
        try
        {
            // The wait sits inside the try, so a cancelled wait is logged like any other failure
            // rather than thrown to the caller.
            await _gate.WaitAsync(ct);
            try
            {
                int port = Volatile.Read(ref _port);
                // Zero means OnServerStarted has not recorded a port yet, so nothing is written.
                if (port is 0)
                {
                    return;
                }

                // The key is fetched on every publish so a rotated key reaches the file. With no
                // AI account the key is written as null.
                User? aiUser = await Users.GetAiAccountAsync(ct);
                Store.Write(new McpConnectionInfo(
                    1,
                    $"http://127.0.0.1:{port}/mcp",
                    aiUser?.ApiKey));
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex)
        {
            // Publishing never throws; a failed write only leaves the previous file in place.
            Logger.LogWarning(ex, "Failed to publish the MCP connection file");
        }
    }

    /// <summary>Extracts the server's port from its listening addresses.
    /// Prefers an "http://" binding; falls back to the first other binding
    /// with a concrete port. Null when no such binding exists.</summary>
    internal static int? PortFromAddresses(IEnumerable<string> addresses)
    {
        int? httpsFallback = null;
        foreach (string raw in addresses)
        {
            BindingAddress parsed;
            try
            {
                parsed = BindingAddress.Parse(raw);
            }
            catch (FormatException)
            {
                continue;
            }

            // Dynamic or unresolved ports parse as zero or less and give no port to publish.
            if (parsed.Port <= 0)
            {
                continue;
            }

            if (string.Equals(parsed.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            {
                return parsed.Port;
            }

            // Any other concrete port is a fallback until an http:// one shows up.
            httpsFallback ??= parsed.Port;
        }

        return httpsFallback;
    }
}
