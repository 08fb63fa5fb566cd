using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Mcp;

/// <summary>
/// Tells MCP clients when the workspace resource changed: every event that alters what
/// <c>obmenia://workspace</c> shows (players, zones, routing, playlists, the workspace itself) becomes a
/// <c>notifications/resources/updated</c> for that URI, sent to each tracked session.
/// </summary>
public sealed class McpNotificationService(
    IEventPublisher eventPublisher,
    McpSessionTracker sessions,
    ILogger<McpNotificationService> logger) : BackgroundService
{
    public const string WorkspaceUri = "obmenia://workspace";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var evt in eventPublisher.SubscribeToAllAsync(stoppingToken))
            {
                if (IsWorkspaceChange(evt))
                    await NotifyAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal static bool IsWorkspaceChange(DomainEvent evt) => evt is
        WorkspaceChangedEvent or PlayerStateChangedEvent or PlayerVolumeChangedEvent or RoutingChangedEvent
        or ZoneCreatedEvent or ZonesDeletedEvent or ZoneSettingsChangedEvent or ZoneVolumeChangedEvent
        or PlaylistChangedEvent;

    private async Task NotifyAsync(CancellationToken ct)
    {
        foreach (var session in sessions.ActiveSessions)
        {
            try
            {
                await session.SendNotificationAsync(
                    NotificationMethods.ResourceUpdatedNotification,
                    new ResourceUpdatedNotificationParams { Uri = WorkspaceUri },
                    cancellationToken: ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A session that went away is dropped by its own handler; the others still get the update.
                logger.LogDebug(ex, "MCP resource-updated notification failed for one session");
            }
        }
    }
}
