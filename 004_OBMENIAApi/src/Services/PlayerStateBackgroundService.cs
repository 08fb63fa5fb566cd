/*
 * Runs for the host's lifetime, repeatedly asking the player manager to update positions and then
 * pausing 100 ms, until the stopping token is cancelled.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Api.Services;

/// <summary>
/// Background service that updates player positions even when no HTTP requests are being processed.
/// </summary>
public sealed class PlayerStateBackgroundService : BackgroundService
{
	private OBMENIA.Core.Abstractions.IPlayerManager _playerManager;
	private Microsoft.Extensions.Logging.ILogger<PlayerStateBackgroundService> _logger;
	private readonly TimeSpan _updateInterval;

	public PlayerStateBackgroundService(
		IPlayerManager playerManager,
		ILogger<PlayerStateBackgroundService> logger)
	{
		_playerManager = playerManager;
		_logger = logger;
		_updateInterval = TimeSpan.FromMilliseconds(100); // Update every 100ms
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		_logger.LogInformation("Player state background service started");
		
		try
		{
			while (!stoppingToken.IsCancellationRequested)
			{
				try
				{
					await _playerManager.UpdatePositionsAsync(stoppingToken);
				}
				catch (Exception ex)
				{
					// Failures are only logged, so one failed update doesn't end the loop and the
					// next pass runs after the usual pause.
					_logger.LogError(ex, "Error updating player positions");
				}

				// The pause follows the update, so passes start about the update's duration plus
				// 100 ms apart; on cancellation this delay throws OperationCanceledException,
				// which the outer catch turns into a normal exit.
				await Task.Delay(_updateInterval, stoppingToken);
			}
		}
		catch (OperationCanceledException)
		{
			// Shutdown requested, exit cleanly
		}
		
		_logger.LogInformation("Player state background service stopped");
	}
}
