using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Audio.Dsp;

/// <summary>
/// The per-player AGC tick: every <see cref="TickMs"/> ms, for each enabled tile with a live stream,
/// read the loudness and move the gain toward the target within the speed's slew limits, hold during
/// jingles, and keep the optional limiter on the same stream.
/// <para/>
/// Lifecycle: the persistent gain is written as vol = 10^(db/20); when AGC is disabled or the player
/// goes away the gain slides back to unity before the meter and limiter are detached
/// (<see cref="_releasing"/>). A <see cref="System.DllNotFoundException"/> disables the whole engine.
/// </summary>
public sealed class PlayerAgcEngine
{
    public const int TickMs = 250;

    /// <summary>Slide time (ms) for the gain's return to unity when a tile's AGC is released.</summary>
    public const int DisableSlideMs = 750;

    /// <summary>Per-tile AGC state.</summary>
    private sealed class Slot
    {
        /// <summary>
        /// The handle is also compared each tick to detect a recreated stream.
        /// </summary>
        public int Channel;          // 0 until the tile's stream exists
        public int Meter;            // 0 = meter effect not attached
        public int LimiterFx;        // 0 = limiter effect not attached
        public float GainDb;         // persistent gain state, 0 dB at rest
        public AgcSettings? AppliedLimiter;
        public long HoldUntilMs;
        public long ReleaseAtMs;
    }

    private readonly ILogger _logger;
    private readonly IPlayerManager _playerManager;
    private readonly IJingleManager _jingleManager;
    /// <summary>
    /// Returns 0 while a tile has no stream; such tiles are skipped and later released.
    /// </summary>
    private readonly Func<Guid, int> _handleOf;
    private readonly IAgcBassOps _ops;
    private readonly Func<long> _nowMs;
    private readonly Dictionary<Guid, Slot> _slots = [];
    /// <summary>
    /// Slots whose gain is sliding back to unity; re-enabling AGC before the slide lands takes the
    /// slot back with its gain and effects.
    /// </summary>
    private readonly Dictionary<Guid, Slot> _releasing = [];
    private readonly ConcurrentDictionary<Guid, AgcReading> _readings = new();

    /// <summary>False after a DllNotFoundException.</summary>
    public bool IsAvailable { get; private set; } = true;

    public PlayerAgcEngine(ILogger<PlayerAgcEngine> logger, IPlayerManager playerManager,
        IJingleManager jingleManager)
        : this(logger, playerManager, jingleManager,
            id => (playerManager as PlayerManager)?.GetStreamHandle(id) ?? 0,
            new BassAgcOps(logger))
    {
    }

    internal PlayerAgcEngine(ILogger logger, IPlayerManager playerManager, IJingleManager jingleManager,
        Func<Guid, int> handleOf, IAgcBassOps ops, Func<long>? nowMs = null)
    {
        _logger = logger;
        _playerManager = playerManager;
        _jingleManager = jingleManager;
        _handleOf = handleOf;
        _ops = ops;
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    /// <summary>Last per-tile reading (gain + measured LUFS).</summary>
    public IReadOnlyDictionary<Guid, AgcReading> Readings => _readings;

    /// <summary>Current persistent gain in dB for a tile — 0 when the tile has no AGC state.</summary>
    public float GetCurrentGainDb(Guid playerId) => _readings.TryGetValue(playerId, out var r) ? r.GainDb : 0f;

    /// <summary>One AGC pass over every player. <paramref name="dtSeconds"/> is the elapsed tick time.</summary>
    public async Task TickAsync(float dtSeconds, CancellationToken ct)
    {
        if (!IsAvailable)
            return;

        // Await happens before the try, so a failure to list players propagates instead of
        // disabling the engine.
        var players = await _playerManager.GetAllAsync(ct);
        var activeJinglePlayers = _jingleManager.GetActiveJinglePlayers();
        var live = new HashSet<Guid>();
        var now = _nowMs();
        try
        {
            foreach (var player in players)
            {
                var s = player.Agc;
                if (!s.Enabled)
                    continue;
                var handle = _handleOf(player.Id);
                if (handle == 0)
                    continue;                       // stream not created yet — try next tick
                live.Add(player.Id);

                if (!_slots.TryGetValue(player.Id, out var slot))
                {
                    if (!_releasing.Remove(player.Id, out slot))
                        slot = new Slot();
                    _slots[player.Id] = slot;
                }
                // A new handle means the old meter and limiter belong to a dead stream; the gain
                // in dB is kept and re-applied below.
                if (slot.Channel != handle)
                {
                    // Stream was (re)created under the tile: effects don't migrate — re-add them.
                    if (slot.Meter != 0)
                        _ops.StopMeter(slot.Meter);
                    slot.Channel = handle;
                    slot.Meter = 0;
                    slot.LimiterFx = 0;
                    slot.AppliedLimiter = null;
                }

                if (slot.Meter == 0)
                {
                    slot.Meter = _ops.StartMeter(handle);
                    // Without a meter there is no reading; the tile is still marked live, so the
                    // slot is kept and the meter is retried next tick.
                    if (slot.Meter == 0)
                    {
                        _readings.TryRemove(player.Id, out _);
                        continue;
                    }
                    // Reassert the persisted gain so a re-added meter does not leave the stream at unity.
                    _ops.SetGain(handle, AgcController.DbToLinear(slot.GainDb), 0);
                }

                // The limiter is present iff enabled.
                ReconcileLimiter(slot, s);

                var profile = AgcController.Profile(s.Speed);

                // Slow measurement across the speed's analysis window; momentary for the fast
                // cut path. A non-finite reading is gated.
                var measuredLufs = _ops.ReadLufs(slot.Meter, profile.WindowMs);
                // Both reads come from the same meter, which holds 3000 ms of history.
                var momentaryLufs = _ops.ReadLufs(slot.Meter, AgcController.MomentaryWindowMs);

                // Hold: program dips during jingles must not pump the gain; the hold
                // window covers at least one measurement window.
                if (s.HoldDuringJingles && activeJinglePlayers.Contains(player.Id))
                    slot.HoldUntilMs = now + profile.WindowMs;

                // Hold lasts one analysis window past the last tick that saw a jingle, so the
                // window can clear of jingle audio first.
                var hold = s.HoldDuringJingles && now < slot.HoldUntilMs;
                slot.GainDb = AgcController.Step(slot.GainDb, measuredLufs, momentaryLufs, dtSeconds, s, hold: hold);
                // Sliding over one tick length smooths each step into the next instead of jumping.
                _ops.SetGain(handle, AgcController.DbToLinear(slot.GainDb), (int)(dtSeconds * 1000));
                _readings[player.Id] = new AgcReading(slot.GainDb, float.IsFinite(measuredLufs) ? measuredLufs : null);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Missing native library is permanent: every later tick returns early and readings
            // stay empty.
            IsAvailable = false;
            _readings.Clear();
            _logger.LogError(ex, "Auto level disabled: bassloud.dll could not be loaded");
            return;
        }

        // Player removed, AGC disabled or no stream: release the slot.
        foreach (var id in _slots.Keys.Where(id => !live.Contains(id)).ToList())
            Release(id, now);

        // Finish releases whose gain slide has landed (or whose stream changed).
        foreach (var (id, slot) in _releasing.ToList())
        {
            // If the stream changed or vanished the old handle is gone, so the gain is not waited
            // on; reset is attempted on the old channel.
            var streamGone = _handleOf(id) != slot.Channel;
            if (!streamGone && now < slot.ReleaseAtMs)
                continue;
            _releasing.Remove(id);
            // A release that ran its full slide is already at unity, so only a changed stream
            // needs an explicit reset.
            Detach(slot, resetGain: streamGone);
        }
    }

    /// <summary>Keeps the limiter FX on the stream iff the settings enable it, re-applying the effect
    /// when the ceiling or release time changes.</summary>
    private void ReconcileLimiter(Slot slot, AgcSettings settings)
    {
        if (!settings.LimiterEnabled)
        {
            if (slot.LimiterFx != 0)
                _ops.RemoveLimiter(slot.Channel, slot.LimiterFx);
            slot.LimiterFx = 0;
            slot.AppliedLimiter = null;
            return;
        }
        if (slot.LimiterFx != 0 && slot.AppliedLimiter is { } applied &&
            applied.LimiterCeilingDb == settings.LimiterCeilingDb && applied.LimiterReleaseMs == settings.LimiterReleaseMs)
        {
            return;
        }
        // Passing the current FX handle updates it in place; a failure returns 0 and clears
        // AppliedLimiter so the next tick retries.
        slot.LimiterFx = _ops.ApplyLimiter(slot.Channel, slot.LimiterFx, settings.LimiterCeilingDb, settings.LimiterReleaseMs);
        slot.AppliedLimiter = slot.LimiterFx != 0 ? settings : null;
    }

    /// <summary>Slide the tile's gain back to unity, then detach once the slide has landed.</summary>
    private void Release(Guid playerId, long now)
    {
        if (!_slots.Remove(playerId, out var slot))
            return;
        _readings.TryRemove(playerId, out _);
        var handle = _handleOf(playerId);
        // Only a tile whose stream is still the one the slot tracks gets the slide; otherwise
        // effects are detached at once.
        if (handle != 0 && handle == slot.Channel)
        {
            _ops.SetGain(slot.Channel, 1f, DisableSlideMs);
            slot.ReleaseAtMs = now + DisableSlideMs;
            _releasing[playerId] = slot;
        }
        else
        {
            Detach(slot, resetGain: true);
        }
    }

    private void Detach(Slot slot, bool resetGain)
    {
        if (slot.Meter != 0)
            _ops.StopMeter(slot.Meter);
        if (slot.LimiterFx != 0)
            _ops.RemoveLimiter(slot.Channel, slot.LimiterFx);
        if (resetGain)
            _ops.ResetGain(slot.Channel);
    }
}
