/*
 * Runs the app's MCP server end to end. One test posts to /mcp over HTTP and gets the licence
 * refusal. The others open McpPipe sessions, which feed JSON-RPC messages straight into an
 * McpServer built from the app's own options and services. Every request in a pipe carries a
 * ClaimsPrincipal with one role, so the server's role policies and player scoping apply as they
 * would to that user. Replies and notifications come back on one outgoing channel. A wait drops
 * any message it does not match, so a notification that arrives while a reply is awaited is lost.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using OBMENIA.Api.Mcp;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;

namespace OBMENIA.Tests.Api;

/// <summary>
/// The MCP server as Program configures it (tools, resource, role policies, notification service),
/// reached past the licence gate over an in-memory transport whose messages carry the caller.
/// </summary>
[Collection(nameof(ApiApp))]
public sealed class McpTests(ApiApp app)
{
    /// <summary>
    /// The app in this collection holds no licence, so the gate answers 403 with its refusal text.
    /// </summary>
    [Fact]
    public async Task Mcp_endpoint_without_a_licence_answers_the_licence_refusal()
    {
        var response = await app.CreateClient().PostAsync("/mcp", new StringContent("{}"));

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("not enabled in your license", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The three sessions share one app: an admin, a viewer, and an operator that has no workspace
    /// assignments, so every player is outside the operator's scope.
    /// </summary>
    [Fact]
    public async Task Tools_do_their_work_a_viewer_does_not_see_admin_tools_and_an_operator_routes_only_in_scope()
    {
        await using var admin = await McpPipe.StartAsync(app.Services, "Admin");
        await using var viewer = await McpPipe.StartAsync(app.Services, "Viewer");
        await using var unassigned = await McpPipe.StartAsync(app.Services, "Operator");
        // A random six-character suffix keeps the name unique in the shared app, so the Single
        // lookup below finds only this player.
        var name = "Mcp " + Guid.NewGuid().ToString("N")[..6];

        var created = await admin.CallToolAsync("create_player", new { name });
        // The player is read from the manager, not parsed from the tool's text output.
        var player = (await app.Services.GetRequiredService<IPlayerManager>().GetAllAsync()).Single(p => p.Name == name);
        await admin.CallToolAsync("set_player_volume", new { playerId = player.Id.ToString(), mute = "mute" });
        // The zone id is random, but the call fails earlier: to an operator, a player outside its
        // scope is reported as not found rather than forbidden.
        var outOfScope = await unassigned.CallToolAsync("manage_routing", new { action = "route", playerId = player.Id.ToString(), zoneIds = Guid.NewGuid().ToString() });
        // tools/list returns only the tools the session's role may use, so the viewer's list shows
        // which admin tools were filtered out.
        var viewerTools = (await viewer.RequestAsync("tools/list", new { }))!["tools"]!.AsArray()
            .Select(t => t!["name"]!.GetValue<string>()).ToList();

        Assert.Contains(player.Id.ToString(), created);
        // The player object was fetched before the mute call, so this passes only if GetAllAsync
        // handed out the same instance that the tool changed.
        Assert.True(player.IsMuted);
        // Tool failures come back as result text starting with "Error:", not as a JSON-RPC error.
        Assert.Equal($"Error: Player '{player.Id}' not found.", outOfScope);
        Assert.Contains("get_system_status", viewerTools);
        Assert.DoesNotContain("create_player", viewerTools);
        Assert.DoesNotContain("set_player_volume", viewerTools);
    }

    [Fact]
    public async Task A_workspace_change_reaches_tracked_sessions_as_resource_updated()
    {
        await using var pipe = await McpPipe.StartAsync(app.Services, "Viewer");
        var tracker = app.Services.GetRequiredService<McpSessionTracker>();
        // Only sessions registered with the tracker receive the notification. The finally block
        // removes this one so that later events are not pushed to a disposed server.
        tracker.Add(pipe.Server);
        try
        {
            await app.Services.GetRequiredService<IEventPublisher>().PublishAsync(new WorkspaceChangedEvent { Name = "w" });

            // Other outgoing messages are skipped until a resources/updated notification arrives.
            var notification = await pipe.NextNotificationAsync(NotificationMethods.ResourceUpdatedNotification);
            Assert.Equal("obmenia://workspace", notification.Params!["uri"]!.GetValue<string>());
        }
        finally
        {
            tracker.Remove(pipe.Server);
        }
    }

    /// <summary>An MCP session on an in-memory transport; every request carries the given role.</summary>
    internal sealed class McpPipe : ITransport
    {
        /// <summary>
        /// The server reads requests from this channel through MessageReader.
        /// </summary>
        private readonly Channel<JsonRpcMessage> _in = Channel.CreateUnbounded<JsonRpcMessage>();
        /// <summary>
        /// Everything the server sends through SendMessageAsync lands here; RequestAsync and
        /// NextNotificationAsync read it.
        /// </summary>
        private readonly Channel<JsonRpcMessage> _out = Channel.CreateUnbounded<JsonRpcMessage>();
        /// <summary>
        /// Cancelled in DisposeAsync to end the server's RunAsync loop.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private ClaimsPrincipal _user = new();
        /// <summary>
        /// Holds the server loop so that DisposeAsync can wait for it to finish.
        /// </summary>
        private Task _run = Task.CompletedTask;
        /// <summary>
        /// Incremented before use, so the first request id is 1 and ids never repeat within a pipe.
        /// </summary>
        private long _nextId;

        public McpServer Server { get; private set; } = null!;
        public string? SessionId => "test";
        public ChannelReader<JsonRpcMessage> MessageReader => _in.Reader;

        /// <summary>
        /// The order matters. The server must be created on this transport and running before
        /// RequestAsync can get a reply. The initialize request and then the initialized
        /// notification complete the MCP handshake that the protocol requires before tools or
        /// resources are used.
        /// </summary>
        public static async Task<McpPipe> StartAsync(IServiceProvider services, string role)
        {
            var pipe = new McpPipe
            {
                _user = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "mcp-" + role), new Claim(ClaimTypes.Role, role)], "test")),
            };
            // The options come from the app's DI container, so the tools, resources and policies
            // are the ones Program registered.
            pipe.Server = McpServer.Create(pipe, services.GetRequiredService<IOptions<McpServerOptions>>().Value,
                services.GetRequiredService<ILoggerFactory>(), services);
            pipe._run = pipe.Server.RunAsync(pipe._stop.Token);
            await pipe.RequestAsync("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
            // A notification gets no reply, so it is written directly instead of going through
            // RequestAsync.
            await pipe._in.Writer.WriteAsync(new JsonRpcNotification { Method = NotificationMethods.InitializedNotification });
            return pipe;
        }

        /// <summary>
        /// Joins the text of each content block with newlines; for example, blocks "a" and "b" give
        /// "a\nb". A block without text adds an empty entry.
        /// </summary>
        public async Task<string> CallToolAsync(string name, object arguments)
        {
            var result = await RequestAsync("tools/call", new { name, arguments });
            return string.Join("\n", result!["content"]!.AsArray().Select(c => c!["text"]?.GetValue<string>()));
        }

        public async Task<JsonNode?> RequestAsync(string method, object parameters)
        {
            var id = new RequestId(Interlocked.Increment(ref _nextId));
            // The message context carries the pipe's principal, which is how the server's role
            // checks see this caller.
            await _in.Writer.WriteAsync(new JsonRpcRequest
            {
                Id = id, Method = method, Params = JsonSerializer.SerializeToNode(parameters),
                Context = new JsonRpcMessageContext { User = _user },
            });
            // If no reply arrives within ten seconds, ReadAllAsync throws
            // OperationCanceledException. Null is returned only if the outgoing channel completes
            // first.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await foreach (var message in _out.Reader.ReadAllAsync(timeout.Token))
            {
                if (message is JsonRpcResponse response && response.Id == id) return response.Result;
                // A JSON-RPC error for this id surfaces as an exception that carries the server's
                // message.
                if (message is JsonRpcError error && error.Id == id) throw new InvalidOperationException(error.Error.Message);
            }
            return null;
        }

        public async Task<JsonRpcNotification> NextNotificationAsync(string method)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await foreach (var message in _out.Reader.ReadAllAsync(timeout.Token))
            {
                // Non-matching messages, including replies, are consumed and discarded.
                if (message is JsonRpcNotification n && n.Method == method) return n;
            }
            // Reached only if the channel completes; the ten-second timeout surfaces as
            // OperationCanceledException instead.
            throw new TimeoutException();
        }

        public async Task SendMessageAsync(JsonRpcMessage message, CancellationToken cancellationToken = default) =>
            await _out.Writer.WriteAsync(message, cancellationToken);

        /// <summary>
        /// Completing the input lets the server's reader end. Cancelling stops RunAsync, and the
        /// expected cancellation is swallowed before the server is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _in.Writer.TryComplete();
            _stop.Cancel();
            try { await _run; } catch (OperationCanceledException) { }
            await Server.DisposeAsync();
        }
    }
}
