using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services.PlayerWatchdog;

/// <summary>
/// Watches playing players for the STUCK signature <see cref="StuckPlayerDiagnostics"/> describes: a player
/// that says it is playing while every output device it feeds has stopped running. The first check that
/// finds a player so logs a warning and the per-device probe lines; the player is reported again only after
/// one of its outputs ran again. Read-only: it never stops, starts or reloads anything.
/// </summary>
public sealed class PlayerWatchdogService(
    IPlayerManager playerManager,
    StuckPlayerDiagnostics diagnostics,
    ILogger<PlayerWatchdogService> logger) : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    private readonly HashSet<Guid> _reported = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await CheckAsync();
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "[Watchdog] Player check failed");
                }
                await Task.Delay(CheckInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task CheckAsync()
    {
        var players = await playerManager.GetAllAsync();
        foreach (var player in players)
        {
            var stuck = player.State == PlaybackState.Playing && await diagnostics.AreAllOutputsDownAsync(player);
            if (!stuck)
            {
                _reported.Remove(player.Id);
                continue;
            }
            if (!_reported.Add(player.Id)) continue;

            logger.LogWarning("[Watchdog] [STUCK] Player '{Player}' ({Id}) is playing, but none of its output devices is running",
                player.Name, player.Id);
            await diagnostics.LogOutputStateAsync(player);
        }
        // Players that were deleted leave the report set too.
        _reported.IntersectWith(players.Select(p => p.Id));
    }
}
