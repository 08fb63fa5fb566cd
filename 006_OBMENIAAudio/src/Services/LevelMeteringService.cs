using System.Runtime.CompilerServices;
using System.Threading.Channels;
using ManagedBass;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Dsp;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;

namespace OBMENIA.Audio.Services;

/// <summary>
/// Real-time VU meter readings for the level stream. While anyone subscribes, a DSP on every zone
/// mixer and on every player's output feeds a <see cref="DspLevelTap"/>; every
/// <see cref="Interval"/> the taps are drained into one <see cref="LevelUpdateEvent"/> (player
/// levels, zone levels, positions and AGC readings), with peak hold from
/// <see cref="PeakHoldAccumulator"/>. A slow subscriber loses old frames, never the stream.
/// </summary>
public sealed class LevelMeteringService : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

    private sealed class Tap
    {
        public int Handle;
        public int Dsp;
        public required DspLevelTap Level;
        public required DSPProcedure Procedure; // kept alive while BASS holds it
    }

    private readonly IPlayerManager _playerManager;
    private readonly IMatrixRouter _matrixRouter;
    private readonly PlayerAgcEngine? _agcEngine;
    private readonly ILogger<LevelMeteringService> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Tap> _taps = new();
    private readonly PeakHoldAccumulator _peaks = new();
    private readonly List<Channel<LevelUpdateEvent>> _subscribers = new();
    private CancellationTokenSource? _loopCts;

    public LevelMeteringService(IPlayerManager playerManager, IMatrixRouter matrixRouter,
        ILogger<LevelMeteringService> logger, PlayerAgcEngine? agcEngine = null)
    {
        _playerManager = playerManager;
        _matrixRouter = matrixRouter;
        _logger = logger;
        _agcEngine = agcEngine;
    }

    /// <summary>Level frames about every 100 ms until <paramref name="cancellationToken"/> ends the subscription.</summary>
    public async IAsyncEnumerable<LevelUpdateEvent> SubscribeAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Eight frames is about 0.8 s at the 100 ms interval. DropOldest makes TryWrite always
        // succeed, so the timer loop never waits on a slow reader; that reader only loses its
        // oldest frames.
        var channel = Channel.CreateBounded<LevelUpdateEvent>(
            new BoundedChannelOptions(8) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        lock (_lock)
        {
            _subscribers.Add(channel);
            // The first subscriber starts the loop. Doing this under the lock stops two concurrent
            // subscribers from starting two loops.
            if (_loopCts is null)
            {
                _loopCts = new CancellationTokenSource();
                // The task is not awaited. RunAsync ends when StopLocked cancels this token.
                _ = RunAsync(_loopCts.Token);
            }
        }

        try
        {
            await foreach (var frame in channel.Reader.ReadAllAsync(cancellationToken))
                yield return frame;
        }
        finally
        {
            lock (_lock)
            {
                _subscribers.Remove(channel);
                // The last subscriber to leave cancels the loop and removes every DSP. A later
                // subscriber starts a fresh loop with a new token source.
                if (_subscribers.Count == 0) StopLocked();
            }
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            // PeriodicTimer does not queue missed ticks. If a measurement takes longer than
            // Interval, the next tick fires at once and the skipped ones are lost.
            while (await timer.WaitForNextTickAsync(token))
            {
                LevelUpdateEvent frame;
                try
                {
                    frame = await MeasureAsync(token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed tick only costs one frame. The loop keeps running, so subscribers
                    // see a gap rather than the end of the stream.
                    _logger.LogDebug(ex, "Level metering tick failed");
                    continue;
                }

                // The list is read under the lock because subscribers add and remove themselves
                // from other threads.
                lock (_lock)
                {
                    foreach (var subscriber in _subscribers)
                        subscriber.Writer.TryWrite(frame);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The last subscriber left.
        }
    }

    /// <summary>Follows the current zone mixers and player outputs with taps, then drains them into one frame.</summary>
    private async Task<LevelUpdateEvent> MeasureAsync(CancellationToken cancellationToken)
    {
        // The "z" and "p" prefixes let zone and player ids share one dictionary without clashing.
        // key[1..] strips the prefix again below.
        var wanted = new Dictionary<string, int>();
        // Zone mixers are only known through the concrete MatrixRouter. Any other router gives a
        // frame with no zone levels.
        if (_matrixRouter is MatrixRouter router)
        {
            foreach (var (zoneId, mixer) in router.GetZoneMixers())
                wanted["z" + zoneId] = mixer;
        }
        foreach (var (playerId, handle) in _playerManager.GetActivePlayerStreams())
            wanted["p" + playerId] = handle;

        // This is awaited before taking the lock, since a lock cannot be held across an await.
        var players = await _playerManager.GetAllAsync(cancellationToken);
        var levels = new Dictionary<string, AudioLevel>();
        var zoneLevels = new Dictionary<string, AudioLevel>();
        lock (_lock)
        {
            // Taps whose mixer or player is gone are removed together with their peak hold. ToList
            // is needed because entries are removed while the keys are being enumerated.
            foreach (var key in _taps.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                RemoveTapLocked(key);
                _peaks.Remove(key);
            }

            foreach (var (key, handle) in wanted)
            {
                if (_taps.TryGetValue(key, out var tap) && tap.Handle != handle)
                {
                    // A replaced handle (a new mixer): its last window still counts for the hold.
                    var last = tap.Level.Drain();
                    _peaks.Fold(key, last.Peak, last.PeakR);
                    RemoveTapLocked(key);
                    tap = null;
                }
                // A null result skips this key for now. Nothing is stored, so the tap is tried
                // again on the next tick.
                tap ??= AddTapLocked(key, handle);
                if (tap is null) continue;

                var level = _peaks.Attach(key, tap.Level.Drain());
                (key[0] == 'z' ? zoneLevels : levels)[key[1..]] = level;
            }
        }

        // Positions are given only for players that have an active stream this tick.
        var positions = players
            .Where(p => wanted.ContainsKey("p" + p.Id))
            .ToDictionary(p => p.Id.ToString(), p => p.Position.TotalSeconds);
        // A missing engine or an empty set of readings both give a null Agc.
        var agc = _agcEngine?.Readings.ToDictionary(r => r.Key.ToString(), r => r.Value);

        return new LevelUpdateEvent
        {
            Levels = levels,
            ZoneLevels = zoneLevels,
            Positions = positions,
            Agc = agc is { Count: > 0 } ? agc : null,
        };
    }

    private unsafe Tap? AddTapLocked(string key, int handle)
    {
        // The DSP reads the buffer as floats, so only float mono or stereo channels are tapped.
        // The length is in bytes: 4096 bytes is 1024 samples, or 512 stereo frames.
        if (!Bass.ChannelGetInfo(handle, out var info) || info.Channels is not (1 or 2)
            || (info.Flags & BassFlags.Float) == 0)
            return null;

        var level = new DspLevelTap(info.Channels);
        DSPProcedure procedure = (_, _, buffer, length, _) =>
            level.Accumulate(new ReadOnlySpan<float>((void*)buffer, length / sizeof(float)));
        // A result of 0 means BASS refused the DSP. No tap is recorded, so it is retried on the
        // next tick.
        var dsp = Bass.ChannelSetDSP(handle, procedure);
        if (dsp == 0)
            return null;

        var tap = new Tap { Handle = handle, Dsp = dsp, Level = level, Procedure = procedure };
        _taps[key] = tap;
        return tap;
    }

    private void RemoveTapLocked(string key)
    {
        if (_taps.Remove(key, out var tap))
            Bass.ChannelRemoveDSP(tap.Handle, tap.Dsp);
    }

    private void StopLocked()
    {
        // Cancelling makes WaitForNextTickAsync throw, and RunAsync treats that as a normal end.
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _loopCts = null;
        foreach (var key in _taps.Keys.ToList())
            RemoveTapLocked(key);
        // Clearing the peaks means the next subscription starts with no held peaks.
        _peaks.Clear();
    }

    public void Dispose()
    {
        lock (_lock) StopLocked();
    }
}
