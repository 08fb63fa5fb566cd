/*
 * Polls the player manager every three seconds, or sooner after the network comes back, and keeps
 * one health record for each playlist-source player it sees. Each pass compares a player's state
 * and position with its record to decide whether the player is stuck, in error, or stopped by a
 * load failure. When it is, the pass schedules a reload with exponential backoff; after five
 * attempts it either switches to a fixed retry interval from settings or gives up. Recoveries run
 * on the thread pool, and a reload counts as a success only when a later pass sees the position
 * advance. The same pass publishes an event when the engine moves a player onto or off its backup,
 * and both the polling pass and the network-change handler take one shared lock before touching
 * the records.
 */
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Audio.Managers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;

namespace OBMENIA.Api.Services;

/// <summary>
/// Background service that monitors player stream health and automatically recovers failed streams.
/// This addresses issues where streams fail silently after system sleep/wake or device changes.
/// </summary>
public sealed class StreamHealthMonitorService : BackgroundService
{
    private readonly IPlayerManager _playerManager;
    private readonly IPlaylistManager _playlistManager;
    private readonly IEventPublisher _eventPublisher;
    private readonly AppSettings _appSettings;
    private readonly StuckPlayerDiagnostics _stuckDiagnostics;
    private readonly ILogger<StreamHealthMonitorService> _logger;

    /// <summary>
    /// Health records keyed by player id. A record is created the first time a pass sees the
    /// player, and nothing in this class removes one, so a record outlives a player that
    /// disappears.
    /// </summary>
    private readonly Dictionary<Guid, PlayerHealthState> _playerStates;
    /// <summary>
    /// Guards _playerStates and its records, because the network-change handler can run while a
    /// polling pass is iterating them.
    /// </summary>
    private readonly object _lock;

    private readonly TimeSpan _checkInterval;

    // Recovery configuration
    private const int MaxRecoveryAttempts = 5; // Limit to 5 backoff attempts to avoid spam
    /// <summary>
    /// Measured from LastRecoveryAttempt, which RecoverPlayerAsync stamps when an attempt begins,
    /// not when the reload finishes.
    /// </summary>
    private const double RecoveryGracePeriodSeconds = 20; // Wait 20s after a recovery attempt before treating the player as stuck again

    // Allows forcing an immediate health check (e.g., after network restoration)
    private readonly SemaphoreSlim _immediateCheckSignal;

    public StreamHealthMonitorService(
        IPlayerManager playerManager,
        IPlaylistManager playlistManager,
        IEventPublisher eventPublisher,
        AppSettings appSettings,
        StuckPlayerDiagnostics stuckDiagnostics,
        ILogger<StreamHealthMonitorService> logger)
    {
        _playerManager = playerManager;
        _playlistManager = playlistManager;
        _eventPublisher = eventPublisher;
        _appSettings = appSettings;
        _stuckDiagnostics = stuckDiagnostics;
        _logger = logger;
        _playerStates = new Dictionary<Guid, PlayerHealthState>();
        _lock = new object();
        _checkInterval = TimeSpan.FromSeconds(3); // Check every 3 seconds to catch quick failures
        // The semaphore starts at 0 with a maximum of 1, so the loop waits the full interval
        // unless released, and several releases between passes collapse into one extra pass.
        _immediateCheckSignal = new SemaphoreSlim(0, 1);
    }

    /// <summary>
    /// Main loop: one health pass, then a wait of up to three seconds that a network restore can
    /// cut short, repeated until the host stops the service.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[StreamHealth] Service started - monitoring player streams every {Interval} seconds", _checkInterval.TotalSeconds);
        _logger.LogInformation("[StreamHealth] This service auto-recovers streams that fail (e.g., after PC wake from Modern Standby)");

        // Subscribe to network change events
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        // The handler is subscribed before the 10 s delay, so a restore during startup leaves the
        // semaphore released and the second pass follows the first without waiting.
        _logger.LogInformation("[StreamHealth] Network change detection enabled - will trigger immediate check on network restore");

        // Wait for system to stabilize after startup
        _logger.LogInformation("[StreamHealth] Waiting 10 seconds for application startup...");
        // Passing the token lets a host shutdown end this delay early.
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

        _logger.LogInformation("[StreamHealth] Starting health monitoring now");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Exceptions from a pass are logged and the loop carries on, so one failing
                // player-manager call does not end monitoring.
                await CheckPlayerHealthAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[StreamHealth] Error during health check");
            }

            // Wait for either the regular interval OR an immediate check signal
            try
            {
                // Returns true when the network handler released the semaphore and false after the
                // three-second timeout; both start the next pass. Cancellation throws and is
                // handled below.
                await _immediateCheckSignal.WaitAsync(_checkInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Leaving through break, rather than letting the exception escape, lets the
                // handler be unsubscribed before the method returns.
                break;
            }
        }

        // Unsubscribe from network events
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

        _logger.LogInformation("[StreamHealth] Service stopped");
    }

    public override void Dispose()
    {
        // The semaphore is the only disposable object this class creates itself.
        _immediateCheckSignal?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Raised by the platform on network availability changes. A restore makes every stuck or
    /// failed player eligible again and requests an immediate pass; going offline is only logged.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            _logger.LogWarning("[StreamHealth] [NETWORK] Network came back online - likely PC wake from Modern Standby, will check players immediately");

            // Reset failure counts for all players since they likely need recovery
            lock (_lock)
            {
                // Clearing the counters and LastRecoveryAttempt removes both backoff and grace
                // waits. WasPlayingBeforeFailure is kept, so players in Error still qualify for a
                // retry on the next pass.
                foreach (var state in _playerStates.Values)
                {
                    // Reset to allow retry - this is important because recovery attempts
                    // made during sleep mode have likely failed
                    state.FailureCount = 0;
                    state.LastRecoveryAttempt = null;
                    state.MaxRetriesLogged = false;
                }
            }

            // Signal the main loop to run an immediate health check
            if (_immediateCheckSignal.CurrentCount == 0)
            {
                // The CurrentCount check keeps the release within the maximum of 1. If a release
                // is already pending, the loop will run immediately anyway.
                _immediateCheckSignal.Release();
            }
        }
        else
        {
            _logger.LogWarning("[StreamHealth] [NETWORK] Network went offline - players may fail soon");
        }
    }

    /// <summary>
    /// Single polling pass: reads the players, then for each one updates its record, tracks
    /// failover, and chooses one of three detection paths (Playing, Error, anything else). When a
    /// path sets needsRecovery, the pass schedules RecoverPlayerAsync.
    /// </summary>
    private async Task CheckPlayerHealthAsync(CancellationToken cancellationToken)
    {
        // Only streaming-source players are monitored
        var allPlayers = await _playerManager.GetAllAsync(cancellationToken);
        // Only players whose Type is SourceType.Playlist are examined; others never get a record.
        var streamingPlayers = allPlayers.Where(p => p.Type == SourceType.Playlist).ToList();

        if (streamingPlayers.Count > 0)
        {
            _logger.LogDebug("[StreamHealth] Checking {Count} playlist players", streamingPlayers.Count);
        }

        // The await above sits outside the lock because C# forbids await inside a lock block.
        // Everything below runs synchronously, so diagnostics and recoveries are handed to
        // Task.Run.
        lock (_lock)
        {
            foreach (var player in streamingPlayers)
            {
                // Get or create health state for this player
                if (!_playerStates.TryGetValue(player.Id, out var healthState))
                {
                    // LastPosition starts at zero and LastPositionChangeTime at creation time. A
                    // newly seen Playing player with a nonzero position therefore counts as
                    // advancing on its first pass.
                    healthState = new PlayerHealthState
                    {
                        PlayerId = player.Id,
                        PlayerName = player.Name,
                        LastKnownState = player.State
                    };
                    _playerStates[player.Id] = healthState;
                    _logger.LogInformation(
                        "[StreamHealth] Now monitoring player '{PlayerName}' ({PlayerId}) (current state: {State})",
                        player.Name, player.Id, player.State);
                }

                // Check if player state has changed
                if (healthState.LastKnownState != player.State)
                {
                    // This is only logged. The transition checks below still compare against the
                    // old LastKnownState, which is overwritten at the end of the pass.
                    _logger.LogInformation(
                        "[StreamHealth] Player '{PlayerName}' ({PlayerId}) state changed: {OldState} -> {NewState}",
                        player.Name, player.Id, healthState.LastKnownState, player.State);
                }

                // Keep the failover label in step with the engine's backup switch-over/back.
                HandleFailover(player, healthState, cancellationToken);

                // Skip while the player is still loading: its position does not advance yet.
                // Remember the Loading state so a Loading -> Stopped transition can be detected later.
                if (player.State == PlaybackState.Loading)
                {
                    // Storing Loading lets the else branch detect a Loading-to-Stopped transition
                    // on the next pass. The position baseline is left untouched.
                    healthState.LastKnownState = player.State;
                    healthState.LastCheckTime = DateTime.UtcNow;
                    continue;
                }

                // Detect stuck players (position not advancing even though state says playing)
                // This catches cases where the player thinks it's playing but actually stalled
                bool needsRecovery = false;

                if (player.State == PlaybackState.Playing)
                {
                    // Movement of less than 0.1 s counts as no movement. Example: last 42.00 s and
                    // now 42.05 s makes the player a stuck candidate, while now 45.00 s counts as
                    // advancing.
                    if (Math.Abs(player.Position.TotalSeconds - healthState.LastPosition.TotalSeconds) < 0.1)
                    {
                        // Counted from the last pass that saw movement, from record creation, or
                        // from the last pass in a non-playing state, since that branch refreshes
                        // the baseline.
                        var timeSincePositionChange = DateTime.UtcNow - healthState.LastPositionChangeTime;
                        // With no attempt recorded this is double.MaxValue, so both the grace
                        // check and the backoff check pass.
                        var timeSinceRecoveryAttempt = healthState.LastRecoveryAttempt.HasValue
                            ? (DateTime.UtcNow - healthState.LastRecoveryAttempt.Value).TotalSeconds
                            : double.MaxValue;

                        // Check grace period: skip if we just recovered (within grace period)
                        bool inGracePeriod = timeSinceRecoveryAttempt < RecoveryGracePeriodSeconds;

                        // Player claims to be playing but position hasn't advanced for >10 seconds
                        // This catches stuck players even if device still exists (e.g., ASIO device with unplugged outputs)
                        // Also check grace period to prevent false positives after recovery
                        if (timeSincePositionChange.TotalSeconds > 10 && !inGracePeriod)
                        {
                            // Setting this lets the Error branch retry if the player next drops
                            // into Error instead of staying stuck.
                            healthState.WasPlayingBeforeFailure = true; // Remember it was playing before going stuck
                            if (healthState.FailureCount < MaxRecoveryAttempts)
                            {
                                // Use exponential backoff even for stuck detection
                                var backoffSeconds = GetBackoffSeconds(healthState.FailureCount);
                                var timeSinceLastAttempt = timeSinceRecoveryAttempt;
                                // Example: with FailureCount 2 a retry needs 40 s since the last
                                // attempt began. The 20 s grace check above only matters while the
                                // backoff is shorter, that is at count 0.
                                if (timeSinceLastAttempt >= backoffSeconds)
                                {
                                    _logger.LogWarning(
                                        "[StreamHealth] [STUCK] Player '{PlayerName}' ({PlayerId}) is stuck at {Position}s for {Time:F1}s. Forcing recovery (attempt #{Attempt}/{Max})...",
                                        player.Name, player.Id, player.Position.TotalSeconds, timeSincePositionChange.TotalSeconds, healthState.FailureCount + 1, MaxRecoveryAttempts);

                                    if (healthState.FailureCount == 0)
                                    {
                                        // First failure: log full diagnostic info (fire-and-forget, don't block)
                                        var stuckPlayer = player;
                                        // Diagnostics run on the thread pool so the lock is not
                                        // held while they await. The lambda captures the local
                                        // copy.
                                        _ = Task.Run(() => _stuckDiagnostics.LogOutputStateAsync(stuckPlayer));
                                    }

                                    needsRecovery = true;
                                }
                            }
                            else
                            {
                                // Logged only while MaxRetriesLogged is false. Scheduling a
                                // recovery clears that flag, so in fixed-interval mode this
                                // warning repeats after each retry.
                                if (!healthState.MaxRetriesLogged)
                                {
                                    if (_appSettings.StreamHealthRetryIntervalSeconds > 0)
                                    {
                                        _logger.LogWarning(
                                            "[StreamHealth] [PERSISTENT] Player '{PlayerName}' ({PlayerId}) still stuck - switching to fixed {Interval}s retry interval after {Count} backoff attempts",
                                            player.Name, player.Id, _appSettings.StreamHealthRetryIntervalSeconds, healthState.FailureCount);
                                    }
                                    else
                                    {
                                        _logger.LogError(
                                            "[StreamHealth] [GIVE UP] Player '{PlayerName}' ({PlayerId}) still stuck after {Count} recovery attempts. Manual restart required.",
                                            player.Name, player.Id, healthState.FailureCount);
                                    }
                                    healthState.MaxRetriesLogged = true;
                                }

                                // With a positive setting, attempts go on past MaxRecoveryAttempts
                                // at that fixed spacing and FailureCount keeps growing. With zero
                                // or less, nothing is scheduled until a network restore or a
                                // successful play resets the count.
                                if (_appSettings.StreamHealthRetryIntervalSeconds > 0)
                                {
                                    var timeSinceLastAttempt = timeSinceRecoveryAttempt;
                                    if (timeSinceLastAttempt >= _appSettings.StreamHealthRetryIntervalSeconds)
                                    {
                                        _logger.LogInformation(
                                            "[StreamHealth] [PERSISTENT-RETRY] Player '{PlayerName}' ({PlayerId}) stuck, retrying (attempt #{Attempt})",
                                            player.Name, player.Id, healthState.FailureCount + 1);
                                        needsRecovery = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Position is advancing: playback is healthy
                        healthState.LastPosition = player.Position;
                        // Refreshing the baseline restarts the 10 s stuck timer from this pass.
                        healthState.LastPositionChangeTime = DateTime.UtcNow;

                        // This is the only place a reload is confirmed: the failure count returns
                        // to zero only once the position is seen moving again.
                        if (healthState.FailureCount > 0)
                        {
                            _logger.LogInformation(
                                "[StreamHealth] [OK] Player '{PlayerName}' ({PlayerId}) recovered successfully",
                                player.Name, player.Id);
                            healthState.FailureCount = 0;
                            healthState.LastRecoveryAttempt = null;
                            healthState.WasPlayingBeforeFailure = false;
                        }
                    }
                }
                else if (player.State == PlaybackState.Error)
                {
                    // Error state - check for backoff
                    if (healthState.WasPlayingBeforeFailure && healthState.FailureCount < MaxRecoveryAttempts)
                    {
                        // Error is retried only when the player was earlier seen stuck or stopped
                        // by a failure. An Error from a player never marked that way is left
                        // alone.
                        var backoffSeconds = GetBackoffSeconds(healthState.FailureCount);
                        var timeSinceLastAttempt = healthState.LastRecoveryAttempt.HasValue
                            ? (DateTime.UtcNow - healthState.LastRecoveryAttempt.Value).TotalSeconds
                            : double.MaxValue;

                        // Example: the first retry (count 0) needs 10 s since the last attempt, or
                        // runs at once if there was none.
                        if (timeSinceLastAttempt >= backoffSeconds)
                        {
                            _logger.LogWarning(
                                "[StreamHealth] [RETRY] Player '{PlayerName}' ({PlayerId}) in Error state, scheduling retry #{Attempt} (backoff was {Backoff}s)",
                                player.Name, player.Id, healthState.FailureCount + 1, backoffSeconds);
                            needsRecovery = true;
                        }
                    }
                    else if (healthState.FailureCount >= MaxRecoveryAttempts && healthState.WasPlayingBeforeFailure)
                    {
                        // Same escalation as the stuck path: fixed-interval retries when the
                        // setting is positive, otherwise one give-up message.
                        if (!healthState.MaxRetriesLogged)
                        {
                            if (_appSettings.StreamHealthRetryIntervalSeconds > 0)
                            {
                                _logger.LogWarning(
                                    "[StreamHealth] [PERSISTENT] Player '{PlayerName}' ({PlayerId}) switching to fixed {Interval}s retry interval after {Count} backoff attempts",
                                    player.Name, player.Id, _appSettings.StreamHealthRetryIntervalSeconds, healthState.FailureCount);
                            }
                            else
                            {
                                _logger.LogError(
                                    "[StreamHealth] [GIVE UP] Player '{PlayerName}' ({PlayerId}) failed to recover after {Count} attempts. Manual restart required.",
                                    player.Name, player.Id, healthState.FailureCount);
                            }
                            healthState.MaxRetriesLogged = true;
                        }

                        // Persistent retry: keep trying at fixed interval forever
                        if (_appSettings.StreamHealthRetryIntervalSeconds > 0)
                        {
                            var timeSinceLastAttempt = healthState.LastRecoveryAttempt.HasValue
                                ? (DateTime.UtcNow - healthState.LastRecoveryAttempt.Value).TotalSeconds
                                : double.MaxValue;
                            if (timeSinceLastAttempt >= _appSettings.StreamHealthRetryIntervalSeconds)
                            {
                                _logger.LogInformation(
                                    "[StreamHealth] [PERSISTENT-RETRY] Player '{PlayerName}' ({PlayerId}) retrying (attempt #{Attempt})",
                                    player.Name, player.Id, healthState.FailureCount + 1);
                                needsRecovery = true;
                            }
                        }
                    }
                }
                else
                {
                    // Player in another non-error state. Two cases lead to recovery:
                    //   - Stopped because of a failure (Error / InvalidSource): retry with backoff
                    //   - Stopped right after Loading (the track never played): treat as failure and retry
                    // Any other stop is left alone.
                    healthState.LastPosition = player.Position;
                    // Refreshing the baseline on every non-playing pass gives a player that
                    // resumes playback a fresh 10 s before it can be called stuck.
                    healthState.LastPositionChangeTime = DateTime.UtcNow;

                    // Failure-driven stops land here as player.State == Stopped
                    // since the engine doesn't surface an Error state for them. Promote them back
                    // into the recovery branch.
                    var failureDrivenStop = player.LastStopReason == StopReason.LoadFailed
                        || player.LastStopReason == StopReason.AllTracksFailedToLoad;

                    // LoadFailed and AllTracksFailedToLoad are treated as failures and go through
                    // the same backoff as the Error branch.
                    if (failureDrivenStop && healthState.FailureCount < MaxRecoveryAttempts)
                    {
                        var backoffSeconds = GetBackoffSeconds(healthState.FailureCount);
                        var timeSinceLastAttempt = healthState.LastRecoveryAttempt.HasValue
                            ? (DateTime.UtcNow - healthState.LastRecoveryAttempt.Value).TotalSeconds
                            : double.MaxValue;

                        if (timeSinceLastAttempt >= backoffSeconds)
                        {
                            _logger.LogWarning(
                                "[StreamHealth] [RETRY] Player '{PlayerName}' ({PlayerId}) stopped due to {Reason}, scheduling retry #{Attempt}/{Max}",
                                player.Name, player.Id, player.LastStopReason, healthState.FailureCount + 1, MaxRecoveryAttempts);
                            // Marking the player lets later passes that find it in Error keep
                            // retrying it too.
                            healthState.WasPlayingBeforeFailure = true;
                            needsRecovery = true;
                        }
                    }
                    else if (failureDrivenStop && healthState.FailureCount >= MaxRecoveryAttempts)
                    {
                        if (!healthState.MaxRetriesLogged)
                        {
                            if (_appSettings.StreamHealthRetryIntervalSeconds > 0)
                            {
                                _logger.LogWarning(
                                    "[StreamHealth] [PERSISTENT] Player '{PlayerName}' ({PlayerId}) ({Reason}) switching to fixed {Interval}s retry interval after {Count} backoff attempts",
                                    player.Name, player.Id, player.LastStopReason, _appSettings.StreamHealthRetryIntervalSeconds, healthState.FailureCount);
                            }
                            else
                            {
                                _logger.LogError(
                                    "[StreamHealth] [GIVE UP] Player '{PlayerName}' ({PlayerId}) ({Reason}) exhausted {Count} recovery attempts. Manual restart required.",
                                    player.Name, player.Id, player.LastStopReason, MaxRecoveryAttempts);
                            }
                            healthState.MaxRetriesLogged = true;
                        }
                        if (_appSettings.StreamHealthRetryIntervalSeconds > 0)
                        {
                            var timeSinceLastAttempt = healthState.LastRecoveryAttempt.HasValue
                                ? (DateTime.UtcNow - healthState.LastRecoveryAttempt.Value).TotalSeconds
                                : double.MaxValue;
                            if (timeSinceLastAttempt >= _appSettings.StreamHealthRetryIntervalSeconds)
                            {
                                _logger.LogInformation(
                                    "[StreamHealth] [PERSISTENT-RETRY] Player '{PlayerName}' ({PlayerId}) ({Reason}) retrying (attempt #{Attempt})",
                                    player.Name, player.Id, player.LastStopReason, healthState.FailureCount + 1);
                                // Keeps the player eligible for Error-state retries while
                                // fixed-interval retries continue.
                                healthState.WasPlayingBeforeFailure = true;
                                needsRecovery = true;
                            }
                        }
                    }
                    else if (healthState.LastKnownState == PlaybackState.Loading
                        && player.State == PlaybackState.Stopped
                        && player.PlaylistId.HasValue
                        && healthState.FailureCount < MaxRecoveryAttempts)
                    {
                        // Load-failure path: the track never produced a Playing state. The engine
                        // doesn't push a state-change event for this, so we only catch it via polling.
                        var backoffSeconds = GetBackoffSeconds(healthState.FailureCount);
                        // This path needs the previous pass to have seen Loading, so it matches
                        // only on the first pass after the transition; the next pass records
                        // Stopped and no longer matches. It also schedules nothing once
                        // FailureCount reaches the limit.
                        var timeSinceLastAttempt = healthState.LastRecoveryAttempt.HasValue
                            ? (DateTime.UtcNow - healthState.LastRecoveryAttempt.Value).TotalSeconds
                            : double.MaxValue;

                        if (timeSinceLastAttempt >= backoffSeconds)
                        {
                            _logger.LogWarning(
                                "[StreamHealth] [LOAD-FAIL] Player '{PlayerName}' ({PlayerId}) failed to load (Loading→Stopped), scheduling retry #{Attempt}/{Max}",
                                player.Name, player.Id, healthState.FailureCount + 1, MaxRecoveryAttempts);
                            healthState.WasPlayingBeforeFailure = true;
                            needsRecovery = true;
                        }
                    }
                }

                if (needsRecovery)
                {
                    // Only the stuck path reaches here with a Playing player.
                    if (player.State == PlaybackState.Playing)
                    {
                        healthState.WasPlayingBeforeFailure = true;
                    }
                    // The count rises before the reload starts, so the next backoff already uses
                    // the new count. LastRecoveryAttempt is stamped later, inside
                    // RecoverPlayerAsync.
                    healthState.FailureCount++;
                    healthState.MaxRetriesLogged = false;
                    _logger.LogWarning(
                        "[StreamHealth] [FAILED] Initiating recovery for Player '{PlayerName}' ({PlayerId}) (attempt #{Attempt}/{Max})",
                        player.Name, player.Id, healthState.FailureCount, MaxRecoveryAttempts);
                    // Recovery awaits player-manager calls, so it runs outside the lock on the
                    // thread pool. The record is handed over and updated there.
                    _ = Task.Run(async () => await RecoverPlayerAsync(player.Id, healthState, cancellationToken), cancellationToken);
                }

                // Update state
                healthState.LastKnownState = player.State;
                // Stored for the next pass's transition checks.
                healthState.LastCheckTime = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Example: counts 0, 1, 2 and 3 give 10, 20, 40 and 80 s. Count 4 would give 160 s and is
    /// capped at 120 s.
    /// </summary>
    private static double GetBackoffSeconds(int failureCount)
    {
        // Exponential backoff: 10*2^n, capped at 120s — keeps recovery fast while not flooding on persistent failure.
        return Math.Min(10 * Math.Pow(2, failureCount), 120);
    }

    /// <summary>
    /// Keeps the user-visible failover state in sync with the audio engine's automatic backup
    /// switch-over: publishes <see cref="PlayerFailoverChangedEvent"/> each time the engine-reported
    /// <see cref="Player.IsOnBackup"/> flag changes. No-op for players that do not have failover
    /// enabled, and a no-op while the flag is unchanged.
    /// </summary>
    private void HandleFailover(Player player, PlayerHealthState healthState, CancellationToken cancellationToken)
    {
        // The flag is cleared without publishing, so re-enabling failover while the engine is on
        // backup produces a fresh event on that pass.
        if (!player.IsFailoverEnabled)
        {
            // Clear a flag left set from when failover was still enabled.
            if (healthState.LastKnownOnBackup)
            {
                healthState.LastKnownOnBackup = false;
            }
            return;
        }

        // Edge detection: an event goes out only on a change, not on every pass.
        if (player.IsOnBackup != healthState.LastKnownOnBackup)
        {
            healthState.LastKnownOnBackup = player.IsOnBackup;
            if (player.IsOnBackup)
            {
                _logger.LogWarning(
                    "[StreamHealth] [FAILOVER] Player '{PlayerName}' ({PlayerId}) fell onto local backup (stream stalled)",
                    player.Name, player.Id);
                PublishFailover(player.Id, true, "stream stalled");
            }
            else
            {
                _logger.LogInformation(
                    "[StreamHealth] [FAILOVER] Player '{PlayerName}' ({PlayerId}) returned to the primary stream",
                    player.Name, player.Id);
                PublishFailover(player.Id, false, "stream recovered");
            }
        }
    }

    private void PublishFailover(Guid playerId, bool isOnBackup, string reason)
    {
        // The returned task is discarded, so the polling pass, which holds the lock, never waits
        // for delivery.
        _ = _eventPublisher.PublishAsync(new PlayerFailoverChangedEvent
        {
            PlayerId = playerId,
            IsOnBackup = isOnBackup,
            Reason = reason
        });
    }

    /// <summary>
    /// Mutable per-player record. One instance per player id stays in _playerStates and is read and
    /// written by the polling pass, the network handler and RecoverPlayerAsync.
    /// </summary>
    private class PlayerHealthState
    {
        public Guid PlayerId { get; init; }
        public string PlayerName { get; init; } = string.Empty;
        public PlaybackState LastKnownState { get; set; }
        public Duration LastPosition { get; set; } = Duration.Zero;
        public DateTime LastPositionChangeTime { get; set; } = DateTime.UtcNow;
        public DateTime LastCheckTime { get; set; }
        public int FailureCount { get; set; }
        public DateTime? LastRecoveryAttempt { get; set; }
        public bool WasPlayingBeforeFailure { get; set; }
        public bool MaxRetriesLogged { get; set; }
        /// <summary>
        /// Set the first time a recovery is skipped because no output is running, so the warning
        /// appears once. The first attempt that finds a live output clears it.
        /// </summary>
        public bool OutputsDownLogged { get; set; }

        /// <summary>Last engine-reported "running on its local backup" flag, for edge detection.</summary>
        public bool LastKnownOnBackup { get; set; }
    }

    /// <summary>
    /// Re-reads the player, works out which track to reload (current path, or the playlist's
    /// current track), skips intentional stops and players with no running output, then loads and
    /// plays the track. Success is judged later by the polling pass.
    /// </summary>
    private async Task RecoverPlayerAsync(Guid playerId, PlayerHealthState healthState, CancellationToken cancellationToken)
    {
        try
        {
            // Stamped first, so every outcome below, early returns included, still counts toward
            // backoff and the grace period.
            healthState.LastRecoveryAttempt = DateTime.UtcNow;

            // Re-read because the snapshot used by the pass may be seconds old by the time this
            // task runs.
            var player = await _playerManager.GetByIdAsync(playerId, cancellationToken);
            if (player == null)
            {
                _logger.LogWarning("[StreamHealth] Player '{PlayerName}' ({PlayerId}) no longer exists", healthState.PlayerName, playerId);
                return;
            }

            // Check if we have track info in CurrentTrackPath
            var trackPath = player.CurrentTrackPath;

            // If CurrentTrackPath is empty but we have a playlist, try to get the track from playlist
            if (string.IsNullOrEmpty(trackPath) && player.PlaylistId.HasValue)
            {
                // A missing playlist or a null current track leaves trackPath empty, which ends
                // the attempt below.
                var playlist = await _playlistManager.GetByIdAsync(player.PlaylistId.Value, cancellationToken);
                var track = playlist?.GetCurrentTrack();
                if (track != null)
                {
                    trackPath = track.Path;
                    _logger.LogInformation(
                        "[StreamHealth] Player '{PlayerName}' ({PlayerId}) resolved track from playlist: {Track}",
                        player.Name, player.Id, trackPath);
                }
            }

            if (string.IsNullOrEmpty(trackPath))
            {
                _logger.LogWarning("[StreamHealth] Player '{PlayerName}' ({PlayerId}) has no track to recover", player.Name, player.Id);
                return;
            }

            // Don't recover if player was intentionally stopped
            if (player.LastStopReason == StopReason.UserRequested ||
                player.LastStopReason == StopReason.PlaylistEnded ||
                player.LastStopReason == StopReason.StoppedAfterTrack ||
                player.LastStopReason == StopReason.SoundMachineTakenOver)
            {
                // These stop reasons reset FailureCount and WasPlayingBeforeFailure, which also
                // stops Error-state retries for this player. LastRecoveryAttempt stays set.
                _logger.LogDebug(
                    "[StreamHealth] Player '{PlayerName}' ({PlayerId}) stopped intentionally ({Reason}), skipping recovery",
                    player.Name, player.Id, player.LastStopReason);
                // Clear failure count to stop wasting time
                healthState.FailureCount = 0;
                healthState.WasPlayingBeforeFailure = false;
                return;
            }

            // Don't reload a player whose output devices are all down; a chain with at least
            // one live output proceeds with normal recovery.
            if (await _stuckDiagnostics.AreAllOutputsDownAsync(player))
            {
                // FailureCount was already raised for this attempt, so backoff keeps growing
                // during an output outage.
                if (!healthState.OutputsDownLogged)
                {
                    _logger.LogWarning(
                        "[StreamHealth] [NO-OUTPUT] Player '{PlayerName}' ({PlayerId}) plays only to output devices that are not running; not reloading its stream until one runs",
                        player.Name, player.Id);
                    healthState.OutputsDownLogged = true;
                }
                return;
            }
            // A live output was found, so a later outage will be logged again.
            healthState.OutputsDownLogged = false;

            _logger.LogWarning(
                "[StreamHealth] [RECOVERING] Attempting to recover Player '{PlayerName}' ({PlayerId}) (attempt #{Attempt}/{Max})",
                player.Name, player.Id, healthState.FailureCount, MaxRecoveryAttempts);

            // Reload the stream using PlayerManager
            if (_playerManager is PlayerManager pm)
            {
                // LoadAsync is called only on the concrete PlayerManager type, hence the type
                // test. The load is awaited before PlayAsync starts playback.
                await pm.LoadAsync(playerId, trackPath, cancellationToken);
                await _playerManager.PlayAsync(playerId, cancellationToken);

                // FailureCount and WasPlayingBeforeFailure are not reset here: a reload is not yet
                // success. They are reset once the position is seen advancing again.
                _logger.LogInformation(
                    "[StreamHealth] Player '{PlayerName}' ({PlayerId}) reloaded stream, awaiting playback confirmation: {Track}",
                    player.Name, player.Id, trackPath);
            }
            else
            {
                // In this case the attempt still counts toward FailureCount and backoff, but
                // nothing is reloaded.
                _logger.LogWarning("[StreamHealth] PlayerManager is not the expected type, cannot reload stream");
            }
        }
        catch (Exception ex)
        {
            // Everything is caught because the caller discards this task, so an exception would
            // otherwise go unobserved. LastRecoveryAttempt is already set, so the next try still
            // waits out the backoff.
            _logger.LogError(
                "[StreamHealth] [ERROR] Player '{PlayerName}' ({PlayerId}) failed to recover (attempt #{Attempt}/{Max}): {Error}",
                healthState.PlayerName, playerId, healthState.FailureCount, MaxRecoveryAttempts, ex.Message);
        }
    }
}
