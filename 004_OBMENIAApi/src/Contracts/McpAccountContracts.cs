/*
 * Shapes the data reported about an MCP endpoint: licensing, URL, active session count, auth and
 * network exposure flags, an optional bridge path and an optional nested account.
 */
namespace OBMENIA.Api.Contracts;

public sealed class McpStatusResponse
{
    public bool Licensed { get; init; }
    public string Url { get; init; } = string.Empty;
    public int ActiveSessions { get; init; }
    public bool AuthEnabled { get; init; }
    public bool ExposedToLocalNetwork { get; init; }
    public string? CurrentRole { get; init; }
    public McpAiAccountDto? AiAccount { get; init; }
    public bool BridgeAvailable { get; init; }
    public string? BridgePath { get; init; }
}

public sealed class McpAiAccountDto
{
    public Guid Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
    /// <summary>
    /// Nullable, so the account's other fields can be filled while this stays unset.
    /// </summary>
    public string? ApiKey { get; init; }
}
