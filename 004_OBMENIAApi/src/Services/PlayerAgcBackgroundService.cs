/*
 * Runs the auto-level engine in a loop until shutdown, timing the real gap between ticks with a
 * stopwatch and pausing 250 ms after each tick.
 */
using OBMENIA.Audio.Dsp;

namespace OBMENIA.Api.Services;

/// <summary>
/// Drives <see cref="PlayerAgcEngine"/> at about 4 Hz, passing the elapsed
/// time capped at one second.
/// </summary>
public sealed class PlayerAgcBackgroundService : BackgroundService
{
    private PlayerAgcEngine _engine;
    private ILogger<PlayerAgcBackgroundService> _logger;

    public PlayerAgcBackgroundService(PlayerAgcEngine engine, ILogger<PlayerAgcBackgroundService> logger)
    {
        _engine = engine;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Covers the last tick plus the 250 ms delay; after a stall of, say, 3.2 s, the
                // Min below passes only 1 s to the engine.
                var dt = (float)clock.Elapsed.TotalSeconds;
                clock.Restart();
                try
                {
                    await _engine.TickAsync(Math.Min(dt, 1f), stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Engine errors are logged and the loop continues; cancellation goes to the
                    // outer catch and ends the loop quietly.
                    _logger.LogError(ex, "Auto level tick failed");
                }
                await Task.Delay(250, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }
}
