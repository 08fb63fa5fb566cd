/*
 * Watches Windows SystemEvents for suspend/resume and session lock/unlock, and keeps audio players
 * running across sleep. On Suspend it records every player in the Playing state into an in-memory
 * dictionary. On Resume it waits two seconds, then works through a copy of that dictionary,
 * reloading or restarting each saved player through IPlayerManager. ExecuteAsync only subscribes
 * the handlers and StopAsync detaches them, while SavePlayerStates and RecoverPlayersAsync share
 * _recoveryStates under _lock. Session events only log memory diagnostics and never touch players.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OBMENIA.Audio.Services;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Api.Services;

/// <summary>
/// Monitors Windows power events (sleep/hibernate) and manages player/input lifecycle
/// to ensure audio pipelines recover properly after system wake.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PowerManagementService : BackgroundService
{
    /// <summary>
    /// Supplies the player snapshot on Suspend and receives the reload, update and play calls on
    /// Resume. Recovering Playlist players also needs it to be the concrete PlayerManager.
    /// </summary>
    private readonly IPlayerManager _playerManager;
    private readonly ILogger<PowerManagementService> _logger;
    /// <summary>
    /// Keyed by player id and holding only players that were Playing at the most recent Suspend;
    /// SavePlayerStates writes it and RecoverPlayersAsync reads it, both under _lock.
    /// </summary>
    private readonly Dictionary<Guid, PlayerRecoveryState> _recoveryStates = [];
    /// <summary>
    /// Guards _recoveryStates because recovery runs on a Task.Run task, apart from the thread
    /// raising the power events.
    /// </summary>
    private readonly object _lock = new();
    
    /// <summary>
    /// Keeps only the player manager and logger; no handlers are attached until ExecuteAsync runs.
    /// </summary>
    public PowerManagementService(
        IPlayerManager playerManager,
        LevelMeteringService levelMeteringService,
        ILogger<PowerManagementService> logger)
    {
        _playerManager = playerManager;
        _logger = logger;
    }
    
    /// <summary>
    /// Completes at once after subscribing, so the hosted service runs no loop of its own and all
    /// work happens in the handlers until StopAsync.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[PowerManagement] Service started - monitoring for sleep/wake events");
        _logger.LogInformation("[PowerManagement] SystemEvents.PowerModeChanged event handler registered");
        
        // Register for power mode changes (Windows)
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        
        _logger.LogInformation("[PowerManagement] Ready to capture player states on sleep and recover on wake");
        
        return Task.CompletedTask;
    }
    
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[PowerManagement] Service stopping - unregistering event handlers");
        // SystemEvents is static, so without unsubscribing it would keep this instance reachable
        // and keep calling its handlers after the host stops.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _logger.LogInformation("[PowerManagement] Service stopped");
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Handles session switch/lock/unlock events with diagnostic memory logging.
    /// </summary>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        _logger.LogWarning("[PowerManagement] SESSION EVENT: {Reason}", e.Reason);

        // Lock and disconnect reasons share the SessionLock label and their counterparts share
        // SessionUnlock; any other reason, such as logon or logoff, is only logged above.
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
                LogMemorySnapshot("SessionLock");
                break;
            case SessionSwitchReason.SessionUnlock:
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.RemoteConnect:
                LogMemorySnapshot("SessionUnlock");
                break;
        }
    }

    /// <summary>
    /// Logs process memory diagnostics at the given label (SessionLock/SessionUnlock).
    /// </summary>
    private void LogMemorySnapshot(string label)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            // Integer division by 1,048,576 yields whole mebibytes, truncated: 3,000,000 bytes
            // reports as 2 MB, and anything under 1,048,576 bytes reports 0.
            var workingSetMb = process.WorkingSet64 / 1_048_576;
            var privateMemoryMb = process.PrivateMemorySize64 / 1_048_576;
            // Passing false forces no collection first, so taking the snapshot does not change the
            // heap it reports.
            var managedMemoryMb = GC.GetTotalMemory(false) / 1_048_576;
            var gcInfo = GC.GetGCMemoryInfo();
            var heapMb = gcInfo.HeapSizeBytes / 1_048_576;
            var fragmentedMb = gcInfo.FragmentedBytes / 1_048_576;

            _logger.LogWarning(
                "[Memory:{Label}] WorkingSet={Ws}MB Private={Pwm}MB " +
                "Managed={Managed}MB Heap={Heap}MB Fragmented={Fragmented}MB " +
                "GC=[{G0}/{G1}/{G2}]",
                label, workingSetMb, privateMemoryMb, managedMemoryMb, heapMb, fragmentedMb,
                GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
        }
        catch (Exception ex)
        {
            // Failures are logged only at Debug, so a diagnostic snapshot cannot throw out of the
            // session event handler.
            _logger.LogDebug(ex, "[PowerManagement] Memory snapshot failed");
        }
    }
    
    /// <summary>
    /// Handles Windows power mode changes (Suspend/Resume)
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        _logger.LogWarning("[PowerManagement] *** POWER MODE CHANGED: {Mode} ***", e.Mode);
        
        switch (e.Mode)
        {
            case PowerModes.Suspend:
                _logger.LogWarning("[PowerManagement] ⏸️  SYSTEM ENTERING SLEEP MODE - Saving player states...");
                // Runs synchronously, so the snapshot is complete before this handler returns.
                SavePlayerStates();
                _logger.LogInformation("[PowerManagement] Player states saved successfully");
                break;
                
            case PowerModes.Resume:
                _logger.LogWarning("[PowerManagement] ⏰ SYSTEM RESUMED FROM SLEEP - Initiating recovery...");
                
                // Give the system a moment to fully resume before restoring players
                _logger.LogInformation("[PowerManagement] Waiting 2 seconds for audio devices to reinitialize...");
                // Recovery starts on a thread-pool task that is not awaited, so the handler
                // returns immediately. The task waits 2000 ms before reading saved states, and
                // RecoverPlayersAsync catches its own exceptions.
                Task.Run(async () =>
                {
                    await Task.Delay(2000); // Wait 2 seconds for system to stabilize
                    _logger.LogInformation("[PowerManagement] Starting player recovery process now");
                    await RecoverPlayersAsync();
                });
                break;
                
            case PowerModes.StatusChange:
                _logger.LogDebug("[PowerManagement] Power status changed (battery/AC)");
                break;
                
            default:
                _logger.LogDebug("[PowerManagement] Unknown power mode: {Mode}", e.Mode);
                break;
        }
    }
    
    /// <summary>
    /// Saves the state of all playing players before system sleep
    /// </summary>
    internal void SavePlayerStates()
    {
        try
        {
            // The clear-and-refill happens wholly under the lock so RecoverPlayersAsync never
            // copies a half-built set; because a lock body cannot contain await, the player list
            // is fetched by blocking on GetAllAsync.
            lock (_lock)
            {
                _logger.LogInformation("[PowerManagement] Clearing previous recovery states...");
                // Clearing first means only the latest Suspend counts: a player that was playing
                // at an earlier sleep but is not playing now will not be recovered.
                _recoveryStates.Clear();
                
                _logger.LogInformation("[PowerManagement] Fetching all players...");
                var allPlayers = _playerManager.GetAllAsync().GetAwaiter().GetResult();
                _logger.LogInformation("[PowerManagement] Found {TotalPlayers} total players", allPlayers.Count);
                
                foreach (var player in allPlayers)
                {
                    _logger.LogDebug(
                        "[PowerManagement] Checking player {Name} (State: {State}, Type: {Type})",
                        player.Name, player.State, player.Type);

                    // Save any player that is actively running.
                    bool isPersistentlyRunning = player.State == PlaybackState.Playing;

                    // Paused does not count as running, so a paused player stays paused after
                    // wake. Paused and stopped players are not saved.
                    if (isPersistentlyRunning)
                    {
                        // The zone ids are copied into a new HashSet, so later routing changes on
                        // the player leave the saved set unchanged; Volume keeps the raw float
                        // from the Level value.
                        var state = new PlayerRecoveryState
                        {
                            PlayerId = player.Id,
                            PlayerName = player.Name,
                            WasPlaying = true,
                            CurrentTrackPath = player.CurrentTrackPath,
                            PlaylistId = player.PlaylistId,
                            RoutedZoneIds = new HashSet<Guid>(player.RoutedZoneIds),
                            Volume = player.Volume.Value,
                            IsMuted = player.IsMuted,
                            SourceType = player.Type
                        };

                        // Uses indexer assignment, so a duplicate id overwrites the earlier entry
                        // where Add would throw.
                        _recoveryStates[player.Id] = state;

                        _logger.LogWarning(
                            "[PowerManagement] 💾 SAVED state for player '{PlayerName}': " +
                            "Track={Track}, Zones={ZoneCount}, Volume={Volume}, Muted={Muted}",
                            player.Name,
                            player.CurrentTrackPath ?? "None",
                            player.RoutedZoneIds.Count,
                            player.Volume.Value,
                            player.IsMuted);
                    }
                }
                
                _logger.LogWarning("[PowerManagement] ✅ Saved state for {Count} playing players before sleep", _recoveryStates.Count);
            }
        }
        catch (Exception ex)
        {
            // A failure partway, for example from GetAllAsync, leaves only the players stored
            // before it and is not rethrown into the power event handler.
            _logger.LogError(ex, "[PowerManagement] ❌ Error saving player states");
        }
    }
    
    /// <summary>
    /// Recovers all players that were playing before system sleep
    /// </summary>
    internal async Task RecoverPlayersAsync()
    {
        try
        {
            _logger.LogInformation("[PowerManagement] RecoverPlayersAsync() called");
            
            Dictionary<Guid, PlayerRecoveryState> statesToRecover;
            
            lock (_lock)
            {
                // Copies under the lock and then releases it, so the awaited recovery below holds
                // no lock and a concurrent Suspend can refill _recoveryStates without affecting
                // this pass. The stored dictionary is not cleared, so a second Resume with no
                // Suspend between recovers the same players again.
                statesToRecover = new Dictionary<Guid, PlayerRecoveryState>(_recoveryStates);
                _logger.LogInformation("[PowerManagement] Retrieved {Count} player states to recover", statesToRecover.Count);
            }
            
            // An empty set means nothing was Playing at the last Suspend, or no Suspend
            // was seen.
            if (statesToRecover.Count == 0)
            {
                _logger.LogWarning("[PowerManagement] ⚠️  No players to recover after wake (none were playing before sleep)");
                return;
            }
            
            _logger.LogWarning("[PowerManagement] 🔄 Attempting to recover {Count} players after system wake", statesToRecover.Count);
            
            int successCount = 0;
            int failCount = 0;
            
            // Players are recovered one at a time and awaited. Only exceptions escaping
            // RecoverPlayerAsync, such as from GetByIdAsync, count as failures; errors it catches
            // itself still count as successes.
            foreach (var (playerId, state) in statesToRecover)
            {
                try
                {
                    _logger.LogInformation("[PowerManagement] Recovering player {Index}/{Total}: {PlayerName}", 
                        successCount + failCount + 1, statesToRecover.Count, state.PlayerName);
                    await RecoverPlayerAsync(playerId, state);
                    successCount++;
                    _logger.LogInformation("[PowerManagement] ✅ Successfully recovered player {PlayerName}", state.PlayerName);
                }
                catch (Exception ex)
                {
                    failCount++;
                    _logger.LogError(ex, "[PowerManagement] ❌ Failed to recover player {PlayerName} ({PlayerId})", 
                        state.PlayerName, playerId);
                }
            }
            
            _logger.LogWarning("[PowerManagement] 🏁 Recovery completed: {Success} succeeded, {Failed} failed out of {Total} total",
                successCount, failCount, statesToRecover.Count);
        }
        catch (Exception ex)
        {
            // Catches anything outside the per-player handling so the fire-and-forget task ends
            // without an exception.
            _logger.LogError(ex, "[PowerManagement] ❌ CRITICAL: Error during player recovery process");
        }
    }
    
    /// <summary>
    /// Recovers a single player to its pre-sleep state
    /// </summary>
    private async Task RecoverPlayerAsync(Guid playerId, PlayerRecoveryState state)
    {
        _logger.LogInformation("Recovering player {PlayerName} ({PlayerId})", state.PlayerName, playerId);
        
        // Re-reads the live player after wake; a player deleted meanwhile returns null and is
        // skipped, counting as a success in the caller.
        var player = await _playerManager.GetByIdAsync(playerId);
        if (player is null)
        {
            _logger.LogWarning("Player {PlayerId} no longer exists, skipping recovery", playerId);
            return;
        }
        
        // For file/stream players, try to reload and resume
        if (state.SourceType == SourceType.Playlist && !string.IsNullOrEmpty(state.CurrentTrackPath))
        {
            // Only Playlist players with a saved non-empty track path take this branch; a Playlist
            // player without one matches none of the branches below and is left untouched.
            _logger.LogInformation("Reloading stream/file for player {PlayerName}: {Path}", 
                state.PlayerName, state.CurrentTrackPath);
            
            try
            {
                // Cast to concrete PlayerManager to access LoadAsync
                if (_playerManager is PlayerManager concreteManager)
                {
                    // Order is reload, then write back the saved volume and mute through
                    // UpdateAsync, then play. The volume is rebuilt as a Level from the saved
                    // float before PlayAsync resumes output.
                    await concreteManager.LoadAsync(playerId, state.CurrentTrackPath);
                    
                    // Restore volume and mute state
                    player.Volume = new Level(state.Volume);
                    player.IsMuted = state.IsMuted;
                    await _playerManager.UpdateAsync(player);
                    
                    // Resume playback
                    await _playerManager.PlayAsync(playerId);
                    
                    _logger.LogInformation("Successfully recovered player {PlayerName} - now playing {Track}", 
                        state.PlayerName, state.CurrentTrackPath);
                }
                else
                {
                    // With any other IPlayerManager implementation, Playlist players get neither a
                    // reload nor a play call.
                    _logger.LogWarning("PlayerManager is not the expected type, cannot reload stream");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reload stream for player {PlayerName}: {Path}", 
                    state.PlayerName, state.CurrentTrackPath);
            }
        }
        // For input/loopback players, restart playback
        else if (state.SourceType == SourceType.Input || state.SourceType == SourceType.Loopback)
        {
            _logger.LogInformation("Input/Loopback player {PlayerName} - attempting to reactivate", state.PlayerName);
            
            try
            {
                // Input and Loopback players get no reload and no volume or mute restore;
                // PlayAsync alone is asked to reopen them.
                await _playerManager.PlayAsync(playerId);
                _logger.LogInformation("Successfully reactivated input player {PlayerName}", state.PlayerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reactivate input player {PlayerName}", state.PlayerName);
            }
        }
        // SoundMachine players are restarted unless their session ended meanwhile.
        else if (state.SourceType == SourceType.SoundMachine)
        {
            // A terminal session state read from the live player after wake overrides the saved
            // Playing state; a null or non-terminal SoundMachineState falls through to PlayAsync.
            if (player.SoundMachineState is SoundMachineSessionState ssEnded
                && SoundMachineSessionStates.IsTerminal(ssEnded))
            {
                _logger.LogInformation(
                    "SoundMachine player {PlayerName} ended with {State} meanwhile; not restarting",
                    state.PlayerName, ssEnded);
                return;
            }
            try
            {
                await _playerManager.PlayAsync(playerId);
                _logger.LogInformation("SoundMachine player {PlayerName} checked/restarted after wake", state.PlayerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restart SoundMachine player {PlayerName}", state.PlayerName);
            }
        }
    }
    
    /// <summary>
    /// Tracks the state of a player before system sleep
    /// </summary>
    private class PlayerRecoveryState
    {
        public Guid PlayerId { get; init; }
        /// <summary>
        /// Used only in log messages during recovery.
        /// </summary>
        public string PlayerName { get; init; } = string.Empty;
        public bool WasPlaying { get; init; }
        /// <summary>
        /// Null or empty keeps a Playlist player out of the reload branch.
        /// </summary>
        public string? CurrentTrackPath { get; init; }
        public Guid? PlaylistId { get; init; }
        public HashSet<Guid> RoutedZoneIds { get; init; } = new();
        /// <summary>
        /// Raw float copied from Level.Value at save time and wrapped in a new Level on recovery.
        /// </summary>
        public float Volume { get; init; }
        public bool IsMuted { get; init; }
        /// <summary>
        /// Chooses the recovery branch in RecoverPlayerAsync and reflects the type at save time,
        /// not re-read after wake.
        /// </summary>
        public SourceType SourceType { get; init; }
    }
}
