using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Services;

/// <summary>
/// Keeps the licence status current while the device runs, and reacts the
/// moment it stops being operational.
///
/// Two triggers:
///
/// - <b>A timer.</b> Ticks at whichever is shorter of 30 s and the configured
///   interval; the licence is re-checked once the configured interval has
///   elapsed.
/// - <b>Wall-clock vs monotonic drift.</b> Elapsed time is measured with
///   <c>GetElapsedTime</c>. When the wall clock moves by more than a threshold
///   relative to it, the licence is re-checked at once.
///
/// Both go through <see cref="LicenseManager.RecheckAsync"/>.
/// </summary>
public sealed class LicenseWatchService : BackgroundService
{
    // GetUtcNow, not UtcNow — TimeProvider is the testable seam, and the whole
    // point of this class is clock behaviour worth testing.
    private readonly LicenseManager _licenseManager;
    private readonly IPlayerManager _playerManager;
    private readonly IStreamZoneHost _streamZoneHost;
    private readonly IEventPublisher _eventPublisher;
    private readonly Microsoft.Extensions.Logging.ILogger<LicenseWatchService> _logger;
    private readonly TimeProvider _time;
    private readonly TimeSpan _interval;

    private bool _attached;
    private DateTime? _lastPollWallUtc;
    private TimeSpan _sinceLastRecheck;

    /// <summary>
    /// Gaps between consecutive ticks larger than this are treated as a system
    /// clock change, not a long pause.
    /// </summary>
    private static readonly TimeSpan ClockJumpThreshold = TimeSpan.FromMinutes(2);

    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The reaction kicked off by the most recent status change.
    ///
    /// Production code never reads this — it exists so a test can wait for that
    /// one change to be reacted to without timing sensitivity.
    /// </summary>
    internal Task PendingReaction { get; private set; } = Task.CompletedTask;

    public LicenseWatchService(
        LicenseManager licenseManager,
        IPlayerManager playerManager,
        IStreamZoneHost streamZoneHost,
        IEventPublisher eventPublisher,
        Microsoft.Extensions.Logging.ILogger<LicenseWatchService> logger,
        TimeProvider timeProvider,
        TimeSpan interval)
    {
        _licenseManager = licenseManager;
        _playerManager = playerManager;
        _streamZoneHost = streamZoneHost;
        _eventPublisher = eventPublisher;
        _logger = logger;
        _time = timeProvider;
        _interval = interval;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribed before the first poll so a status change raised by that re-check is reacted
        // to.
        Attach();

        _logger.LogInformation(
            "[License] Runtime re-check started — every {Minutes} min, and within {Seconds} s of a system clock change",
            _interval.TotalMinutes,
            PollInterval.TotalSeconds);

        // Tick at whichever of the two cadences is tighter, but only claim the
        // timer's interval when drift found nothing — so the re-check
        // frequency is the configured one in the steady state, not 30 s.
        using var timer = new PeriodicTimer(
            PollInterval < _interval ? PollInterval : _interval,
            _time);

        try
        {
            // The first poll passes zero elapsed; with a zero interval it re-checks at once,
            // otherwise it only records the wall clock.
            var mark = _time.GetTimestamp();
            await PollAsync(_time.GetUtcNow().UtcDateTime, TimeSpan.Zero, stoppingToken);

            // GetTimestamp/GetElapsedTime rather than Stopwatch — TimeProvider
            // supplies both, so the whole loop runs on one injectable clock.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // Measured before taking the new mark, so each poll sees exactly the span since
                // the previous one.
                var elapsed = _time.GetElapsedTime(mark);
                mark = _time.GetTimestamp();
                await PollAsync(_time.GetUtcNow().UtcDateTime, elapsed, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutting down — the finally still detaches.
        }
        finally
        {
            // Unsubscribes on every exit path so the manager stops calling into a stopped service.
            _licenseManager.StatusChanged -= HandleStatusChanged;
        }
    }

    internal void Attach()
    {
        // Guards against subscribing twice, which would run every reaction twice.
        if (_attached) return;
        _attached = true;

        _licenseManager.StatusChanged += HandleStatusChanged;
    }

    /// <summary>
    /// One tick. Separated from the timer so the drift arithmetic is
    /// unit-testable without a host or a clock.
    /// </summary>
    /// <param name="wallNowUtc">The wall clock at this tick.</param>
    /// <param name="monotonicSinceLastPoll">
    /// Monotonic time between this tick and the previous one — the yardstick
    /// the wall clock is measured against.
    /// </param>
    internal async Task<bool> PollAsync(
        DateTime wallNowUtc,
        TimeSpan monotonicSinceLastPoll,
        CancellationToken ct)
    {
        var jumped = false;
        // The first poll has no previous wall reading, so it can never detect a jump.
        if (_lastPollWallUtc is { } last)
        {
            // Positive when the wall clock has run ahead of monotonic time,
            // negative when something has wound it back.
            var drift = (wallNowUtc - last) - monotonicSinceLastPoll;
            // Duration makes a clock wound back count the same as one pushed forward.
            jumped = drift.Duration() > ClockJumpThreshold;

            if (jumped)
                _logger.LogInformation(
                    "[License] System clock changed by {Drift} — re-checking now", drift);
        }
        // Stored even when no re-check runs, so drift is always measured between consecutive
        // ticks.
        _lastPollWallUtc = wallNowUtc;

        // Accumulates monotonic time only, so a clock change neither hastens nor delays the
        // regular re-check.
        _sinceLastRecheck += monotonicSinceLastPoll;

        // Example: with a 10 min interval and 30 s ticks, the re-check runs on about every
        // twentieth tick unless a jump forces it sooner.
        if (!jumped && _sinceLastRecheck < _interval) return false;

        // Reset before the re-check, so a jump also restarts the regular interval.
        _sinceLastRecheck = TimeSpan.Zero;
        await TickAsync(ct);
        return true;
    }

    internal async Task TickAsync(CancellationToken ct)
    {
        try
        {
            await _licenseManager.RecheckAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token is rethrown; other cancellations are logged like any
            // failure so the loop keeps running.
            throw;
        }
        catch (Exception ex)
        {
            // Worth logging, but must not kill the loop.
            _logger.LogWarning(ex, "[License] Runtime re-check failed");
        }
    }

    private void HandleStatusChanged(LicenseCheckResult previous, LicenseCheckResult current)
    {
        // Runs the reaction in the background so the caller raising the
        // change is never blocked by it.
        PendingReaction = Task.Run(() => OnStatusChangedAsync(previous, current));
    }

    internal async Task OnStatusChangedAsync(
        LicenseCheckResult? previous,
        LicenseCheckResult current)
    {
        // A null previous status is passed through as is, so the very first change is judged by
        // IsOperational's handling of null.
        var wasOperational = LicenseFeatures.IsOperational(previous?.Status);
        var isOperational = LicenseFeatures.IsOperational(current.Status);

        try
        {
            // Falling off the cliff: cut what is playing.
            if (wasOperational && !isOperational)
            {
                _logger.LogWarning(
                    "[License] Status is now {Status} — stopping playback",
                    current.Status);

                // Players are stopped before the zones are synced.
                await StopAllPlayersAsync();

                // Not cancellable, so zone state is synced even while the host is shutting down.
                await _streamZoneHost.SyncAsync(CancellationToken.None);
            }

            // Publish on every transition so clients update at once.
            await _eventPublisher.PublishAsync(new LicenseStatusChangedEvent
            {
                Status = current.Status.ToString().ToLowerInvariant(),
                Operational = isOperational
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "[License] Reacting to status {Status} failed", current.Status);
        }
    }

    private async Task StopAllPlayersAsync()
    {
        var players = await _playerManager.GetAllAsync(CancellationToken.None);
        foreach (var player in players)
        {
            // Players already stopped are skipped to avoid a needless stop call.
            if (player.State == PlaybackState.Stopped) continue;
            try
            {
                // Not cancellable, so a lapsed licence still stops every player during shutdown.
                await _playerManager.StopAsync(player.Id, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Carry on with the remaining players.
                _logger.LogWarning(ex,
                    "[License] Could not stop player {PlayerId}", player.Id);
            }
        }
    }
}
