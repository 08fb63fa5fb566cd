using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Audio.Capture.ProcessLoopback;

/// <summary>
/// Polls for expected capture applications periodically and invokes a callback when one appears,
/// enabling auto-attach when the target process is already running.
///
/// Design:
/// ├─ Waiting players: ConcurrentDictionary (lock-free reads in the async poll loop)
/// ├─ Polling interval: 2 seconds
/// └─ Callback invocation happens on a background pool task — callback must handle threading appropriately
/// </summary>
public sealed class AudioSessionWatcher : IDisposable
{
    private readonly ILogger<AudioSessionWatcher> _logger;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private Func<Guid, string, Task>? _onProcessAppeared;
    private CancellationTokenSource? _cts;
    private Task? _pollTask;

    private readonly ConcurrentDictionary<Guid, WaitingPlayer> _waiting = new();

    private readonly record struct WaitingPlayer(string ExeName);

    public AudioSessionWatcher(ILogger<AudioSessionWatcher> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Registers the callback invoked when the watched process appears.
    /// The callback is invoked for every waiting player whose ExeName matches a running process.
    /// </summary>
    public void SetCallback(Func<Guid, string, Task>? onProcessAppeared) => _onProcessAppeared = onProcessAppeared;

    /// <summary>
    /// Registers a player as waiting for their target application.
    /// </summary>
    public void Register(Guid playerId, string exeName) =>
        _waiting[playerId] = new WaitingPlayer(exeName);

    /// <summary>
    /// Removes a player from the watch list.
    /// </summary>
    public void Unregister(Guid playerId) => _waiting.TryRemove(playerId, out _);

    /// <summary>Starts the background polling task. Safe to call multiple times — no-op if already running.</summary>
    public void Start()
    {
        if (_pollTask != null)
            return;

        _cts = new CancellationTokenSource();
        _pollTask = Task.Run(() => PollLoopAsync(_cts.Token));
    }

    /// <summary>Stops the background polling task and waits for it to finish.</summary>
    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_pollTask != null)
        {
            try { await _pollTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _pollTask = null;
        _cts?.Dispose();
        _cts = null;
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The callback is read once here but can be replaced between players; a null set
                // mid-loop would throw into the per-player catch.
                if (!_waiting.IsEmpty && _onProcessAppeared != null)
                {
                    // Snapshot so Register/Unregister from other threads don't disturb the loop.
                    foreach (var (playerId, waiting) in _waiting.ToArray())
                    {
                        if (ct.IsCancellationRequested)
                            break;

                        try
                        {
                            // Registration stays until the caller unregisters, so the callback
                            // fires again every poll while the process runs.
                            if (IsProcessRunning(waiting.ExeName))
                                await _onProcessAppeared(playerId, waiting.ExeName).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // One player's failure is logged at debug and does not stop the other
                            // players.
                            _logger.LogDebug(ex, "Auto-attach failed for player {Player}, exe={Exe}", playerId, waiting.ExeName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AudioSessionWatcher tick failed");
            }

            // The delay follows the work, so the period is 2 s plus however long the pass took.
            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static bool IsProcessRunning(string exeName)
    {
        // GetProcessesByName expects the name without extension: "player.exe" becomes "player".
        var processName = exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? exeName[..^4]
            : exeName;

        try
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(processName);
            try
            {
                return processes.Length > 0;
            }
            finally
            {
                // Process objects hold OS handles; every one returned is disposed, not just
                // counted.
                foreach (var process in processes)
                    process.Dispose();
            }
        }
        catch
        {
            // Any lookup failure counts as not running, so the player keeps waiting.
            return false;
        }
    }

    /// <summary>
    /// Blocks the caller until the poll loop exits.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
