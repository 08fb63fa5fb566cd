/*
 * Keeps an in-memory catalogue of jingles and plays a jingle's audio file into one BASS mixer per
 * target, either a player's output mixer or a zone mixer, while ducking other audio through
 * DuckingCoordinator. PlayAsync checks the license, the target list, the catalogue entry and the
 * file, then holds _playLock while it calls PlayOnTarget for each target. _activeJingles holds at
 * most one jingle per target id, so a new jingle on a target first cleans up the one already
 * there. For each target, PlayOnTarget registers the duck, adds the stream to the mixer paused and
 * unpauses it after the fade delay. Playback ends through the end sync calling OnJingleEnd, or
 * through StopAsync or DeleteAsync calling StopAllForJingle; both paths release the duck, free the
 * stream and publish events.
 */
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using OBMENIA.Audio.Dsp;
using OBMENIA.Audio.Interop;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;
using OBMENIA.Core.Utils;
using ManagedBass;
using ManagedBass.Mix;

namespace OBMENIA.Audio.Managers;

public sealed class JingleManager : IJingleManager
{
    private readonly IPlayerManager _playerManager;
    private readonly IMatrixRouter _matrixRouter;
    private readonly IEventPublisher _eventPublisher;
    private readonly DuckingCoordinator _duckingCoordinator;
    private readonly ILogger<JingleManager> _logger;
    /// <summary>
    /// Guards _jingles, _activeJingles and each jingle's LastTargetType and LastTargetIds.
    /// </summary>
    private readonly Lock _lock = new();
    // Serializes setup of target playback so one target is never set up by two calls at once.
    private readonly Lock _playLock = new();
    private readonly Dictionary<Guid, Jingle> _jingles = new();
    private AppSettings _settings = new();
    /// <summary>
    /// Allows playback until SetPlaybackLicenseCheck replaces it; PlayAsync calls it again on every
    /// play.
    /// </summary>
    private Func<bool> _isPlaybackLicensed = () => true;

    // track active jingle streams for cleanup — keyed by targetId (only one jingle per target at a time)
    private readonly Dictionary<Guid, ActiveJingleState> _activeJingles = new();

    /// <summary>
    /// Holds what cleanup needs for one target: the stream to detach and free, the end sync to
    /// remove, and the target whose duck is released.
    /// </summary>
    private sealed class ActiveJingleState
    {
        public Guid JingleId { get; init; }
        public int JingleStream { get; init; }
        public int MixerHandle { get; init; }
        public Guid TargetId { get; init; }
        public JingleTargetType TargetType { get; init; }
        public int EndSyncHandle { get; set; }
        /// <summary>
        /// Keeps the callback delegate passed to BASS reachable for as long as this state is
        /// referenced.
        /// </summary>
        public SyncProcedure? SyncProc { get; set; }
        public int FadeDurationMs { get; init; }
    }

    public JingleManager(
        IPlayerManager playerManager,
        IMatrixRouter matrixRouter,
        IEventPublisher eventPublisher,
        DuckingCoordinator duckingCoordinator,
        ILogger<JingleManager> logger)
    {
        _playerManager = playerManager;
        _matrixRouter = matrixRouter;
        _eventPublisher = eventPublisher;
        _duckingCoordinator = duckingCoordinator;
        _logger = logger;
    }

    /// <summary>
    /// VolumeScale from these settings is read again on every play, so a new value applies only to
    /// later plays.
    /// </summary>
    public void SetSettings(AppSettings settings) => _settings = settings;

    public Task<IReadOnlyList<Jingle>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Returns a copied list so callers can iterate it outside the lock; the Jingle objects
            // in it are still shared.
            return Task.FromResult<IReadOnlyList<Jingle>>(_jingles.Values.ToList());
        }
    }

    public Task<Jingle?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            return Task.FromResult(_jingles.TryGetValue(id, out var jingle) ? jingle : null);
        }
    }

    public Task<Jingle> CreateAsync(Jingle jingle, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Assigning through the indexer overwrites any jingle with the same Id instead of
            // failing.
            _jingles[jingle.Id] = jingle;
        }
        _logger.LogInformation("Created jingle {Id}: {Name} ({FilePath})",
            jingle.Id, jingle.Name, jingle.FilePath);
        return Task.FromResult(jingle);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        Jingle? removed;
        lock (_lock)
        {
            if (!_jingles.TryGetValue(id, out removed))
            {
                _logger.LogWarning("Jingle {Id} not found for deletion", id);
                return Task.CompletedTask;
            }
            // Runs inside _lock because StopAllForJingle reads and changes _activeJingles without
            // locking.
            StopAllForJingle(id);
            _jingles.Remove(id);
        }
        _logger.LogInformation("Deleted jingle {Id}: {Name}", id, removed!.Name);
        return Task.CompletedTask;
    }

    public void SetPlaybackLicenseCheck(Func<bool> isLicensed)
    {
        ArgumentNullException.ThrowIfNull(isLicensed);
        _isPlaybackLicensed = isLicensed;
    }

    // reads per-source AGC gain at playback time — always reflects current gain.
    // Only consulted for player jingles (compensation is per-source only).
    public void SetAgcGainLookup(Func<Guid, float> gainDbOf)
    {
        ArgumentNullException.ThrowIfNull(gainDbOf);
        _agcGainDbOf = gainDbOf;
    }

    // 0 dB = no compensation (bit-exact pre-AGC behavior).
    private Func<Guid, float> _agcGainDbOf = _ => 0f;

    public Task PlayAsync(Guid jingleId, JingleTargetType targetType, IEnumerable<Guid> targetIds, CancellationToken cancellationToken = default)
    {
        // The license is checked first, so an unlicensed call returns before any target or duck is
        // touched.
        if (!_isPlaybackLicensed())
        {
            _logger.LogWarning("Jingle {Id} not played: playback requires a valid license", jingleId);
            return Task.CompletedTask;
        }

        // Copied to a list once, because the ids are counted, stored, iterated and joined below.
        var ids = targetIds.ToList();
        if (ids.Count == 0)
        {
            _logger.LogWarning("PlayAsync called with no target IDs for jingle {Id}", jingleId);
            return Task.CompletedTask;
        }

        Jingle jingle;
        lock (_lock)
        {
            if (!_jingles.TryGetValue(jingleId, out jingle!))
            {
                _logger.LogWarning("Jingle {Id} not found for playback", jingleId);
                return Task.CompletedTask;
            }
        }

        // Checked before any state changes, so a missing file leaves LastTargetIds and active
        // jingles as they were.
        if (!File.Exists(jingle.FilePath))
        {
            _logger.LogWarning("Jingle file not found: {FilePath}", jingle.FilePath);
            return Task.CompletedTask;
        }

        // Recorded so StopAsync can report which targets the most recent play was sent to.
        lock (_lock)
        {
            jingle.LastTargetType = targetType;
            jingle.LastTargetIds.Clear();
            foreach (var id in ids) jingle.LastTargetIds.Add(id);
        }

        // PlayOnTarget takes _lock only for short sections, so the BASS and ducking calls between
        // them run outside _lock.
        lock (_playLock)
        {
            foreach (var targetId in ids)
                PlayOnTarget(jingle, targetType, targetId);
        }

        _logger.LogInformation("Playing jingle {Name} on {Count} {TargetType}: [{Targets}]",
            jingle.Name, ids.Count, targetType, string.Join(", ", ids));

        // Fire-and-forget; the event lists every requested id, including targets where
        // PlayOnTarget logged a warning and returned.
        _ = _eventPublisher.PublishAsync(new JingleStateChangedEvent
        {
            JingleId = jingle.Id,
            JingleName = jingle.Name,
            IsPlaying = true,
            TargetType = targetType,
            TargetIds = ids.ToHashSet()
        });

        return Task.CompletedTask;
    }

    public Task StopAsync(Guid jingleId, CancellationToken cancellationToken = default)
    {
        Jingle jingle;
        lock (_lock)
        {
            if (!_jingles.TryGetValue(jingleId, out jingle!))
            {
                _logger.LogWarning("Jingle {Id} not found for stop", jingleId);
                return Task.CompletedTask;
            }
            // The stop event below reports LastTargetIds from the latest PlayAsync, including
            // targets that already finished on their own.
            StopAllForJingle(jingleId);
        }

        _logger.LogInformation("Stopped jingle {Name}", jingle.Name);

        _ = _eventPublisher.PublishAsync(new JingleStateChangedEvent
        {
            JingleId = jingle.Id,
            JingleName = jingle.Name,
            IsPlaying = false,
            TargetType = jingle.LastTargetType,
            TargetIds = jingle.LastTargetIds.ToHashSet()
        });

        return Task.CompletedTask;
    }

    public IReadOnlySet<Guid> GetActiveJingleZones()
    {
        lock (_lock)
        {
            // The set is created only when a zone jingle is found; otherwise the shared empty
            // immutable set is returned.
            HashSet<Guid>? zones = null;
            foreach (var s in _activeJingles.Values)
                if (s.TargetType == JingleTargetType.Zones)
                    (zones ??= []).Add(s.TargetId);
            return zones ?? (IReadOnlySet<Guid>)ImmutableHashSet<Guid>.Empty;
        }
    }

    public IReadOnlySet<Guid> GetActiveJinglePlayers()
    {
        lock (_lock)
        {
            HashSet<Guid>? players = null;
            foreach (var s in _activeJingles.Values)
                if (s.TargetType == JingleTargetType.Players)
                    (players ??= []).Add(s.TargetId);
            return players ?? (IReadOnlySet<Guid>)ImmutableHashSet<Guid>.Empty;
        }
    }

    private void PlayOnTarget(Jingle jingle, JingleTargetType targetType, Guid targetId)
    {
        lock (_lock)
        {
            // Any jingle already on this target, the same one or another, has its duck released
            // and its stream freed before the new stream is set up.
            if (_activeJingles.TryGetValue(targetId, out var existing))
            {
                CleanupActiveJingle(existing);
                _activeJingles.Remove(targetId);
            }
        }

        // A handle of 0 means the target has no mixer, and the method returns before any duck is
        // registered.
        var mixerHandle = targetType == JingleTargetType.Players
            ? _playerManager.GetOutputMixerHandle(targetId)
            : _matrixRouter.GetZoneMixerHandle(targetId);
        if (mixerHandle == 0)
        {
            _logger.LogWarning("No mixer handle for {TargetType} target {TargetId}", targetType, targetId);
            return;
        }

        // Device 0 is the BASS no-sound device; the stream below only decodes and is pulled by the
        // mixer rather than played on a device.
        Bass.CurrentDevice = 0;

        // Decode makes the stream readable only by the mixer, and Float makes it deliver float
        // samples.
        var jingleStream = Bass.CreateStream(
            jingle.FilePath, 0, 0,
            BassFlags.Decode | BassFlags.Float);
        if (jingleStream == 0)
        {
            _logger.LogWarning("Failed to create jingle stream for {FilePath}: {Error}",
                jingle.FilePath, Bass.LastError);
            return;
        }

        // The fade duration sets both the duck fade and the delay before the clip starts.
        var fadeDurationMs = jingle.FadeDurationMs;
        // One key per target, so releasing it later affects only this target's jingle duck.
        var duckKey = new DuckerKey(DuckerKind.Jingle, targetId);

        if (targetType == JingleTargetType.Players)
        {
            // On the player path only the target player is ducked, so the event lists that one
            // player and no zones.
            _duckingCoordinator.RegisterSourceDucker(duckKey, [targetId], jingle.DuckLevel, fadeDurationMs);
            PublishDuckingChanged(targetId, jingle, true,
                new HashSet<Guid> { targetId }, []);
        }
        else
        {
            // On the zone path the duck covers every splitter pair of the zone, and the event
            // lists the pairs' players and zones.
            var splitterPairs = _matrixRouter.GetZoneSplitterPairs(targetId);
            _duckingCoordinator.RegisterSplitterDucker(duckKey, splitterPairs, jingle.DuckLevel, fadeDurationMs);
            PublishDuckingChanged(targetId, jingle, true,
                splitterPairs.Select(p => p.PlayerId).ToHashSet(),
                splitterPairs.Select(p => p.ZoneId).ToHashSet());
        }

        // Decide mono→multi widening up-front so the matrix flag is set
        // in the same MixerAddChannel call that adds the stream paused.
        var jingleIsMono = Bass.ChannelGetInfo(jingleStream, out var jingleInfo)
                            && jingleInfo.Channels == 1;
        // The channel is added paused so it stays silent until the fade delay ends; a mono source
        // gets matrix mixing, any other source is downmixed to the mixer's layout.
        var addFlags = BassFlags.MixerChanNoRampin |
                       BassFlags.MixerChanPause |
                       (jingleIsMono ? BassFlags.MixerChanMatrix : BassFlags.MixerChanDownMix);

        // On failure the stream is freed and the duck registered above is released, so no duck
        // stays active without a jingle.
        if (!BassMix.MixerAddChannel(mixerHandle, jingleStream, addFlags))
        {
            _logger.LogWarning("Failed to add jingle stream to mixer {Mixer}: {Error}",
                mixerHandle, Bass.LastError);
            Bass.StreamFree(jingleStream);
            ReleaseDuck(targetType, duckKey);
            return;
        }

        if (jingleIsMono
            && Bass.ChannelGetInfo(mixerHandle, out var mixerInfo)
            && mixerInfo.Channels > 1)
        {
            // One row per mixer channel and one input column, all 1.0, so the mono signal reaches
            // every output at full level; a stereo mixer gets [[1],[1]].
            var matrix = new float[mixerInfo.Channels, 1];
            for (var ch = 0; ch < mixerInfo.Channels; ch++)
                matrix[ch, 0] = 1.0f;

            BassMixAot.ChannelSetMatrix(jingleStream, matrix);
        }

        var linearVolume = VolumeHelper.ToLinear(jingle.Volume.Value, _settings.VolumeScale);

        // AGC compensation: subtract the target's current AGC gain so the
        // jingle lands at the slider-set level on an AGC-pumping source.
        // Applies only on the Player path (zone mixers have no source AGC).
        if (targetType == JingleTargetType.Players)
        {
            // Cancels the source's current AGC gain; a gain of +6 dB multiplies the volume by
            // DbToLinear(-6), cutting it by the same 6 dB.
            linearVolume *= AgcController.DbToLinear(-_agcGainDbOf(targetId));
        }

        Bass.ChannelSetAttribute(jingleStream, ChannelAttribute.Volume, linearVolume);

        var state = new ActiveJingleState
        {
            JingleId = jingle.Id,
            JingleStream = jingleStream,
            MixerHandle = mixerHandle,
            TargetId = targetId,
            TargetType = targetType,
            FadeDurationMs = fadeDurationMs
        };

        // Stored before the end sync is set, so OnJingleEnd can find the state even if the stream
        // ends at once.
        lock (_lock)
        {
            _activeJingles[targetId] = state;
        }

        SyncProcedure syncProc = (_, _, _, _) => OnJingleEnd(targetId);
        // Mixtime runs OnJingleEnd on the BASS mixing thread as soon as the mixer reaches the
        // stream's end.
        var endSync = Bass.ChannelSetSync(jingleStream,
            SyncFlags.End | SyncFlags.Mixtime, 0, syncProc);
        state.EndSyncHandle = endSync;
        state.SyncProc = syncProc;

        // The unpause waits for the fade duration, so the duck can fade in before the clip starts;
        // a fade of 0 starts it at once.
        if (fadeDurationMs > 0)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(fadeDurationMs);
                BassMix.ChannelFlags(jingleStream, 0, BassFlags.MixerChanPause);
            });
        }
        else
        {
            BassMix.ChannelFlags(jingleStream, 0, BassFlags.MixerChanPause);
        }

        _logger.LogDebug("Jingle {Name} playing on {TargetType} {TargetId} (stream={Stream}, mixer={Mixer}, duck={DuckLevel})",
            jingle.Name, targetType, targetId, jingleStream, mixerHandle, jingle.DuckLevel);
    }

    /// <summary>
    /// Returns early when the target's state was already removed by a stop or a replacement, so
    /// cleanup never runs twice.
    /// </summary>
    private void OnJingleEnd(Guid targetId)
    {
        ActiveJingleState? state;
        lock (_lock)
        {
            if (!_activeJingles.TryGetValue(targetId, out state))
                return;
            _activeJingles.Remove(targetId);
        }

        ReleaseDuck(state.TargetType, new DuckerKey(DuckerKind.Jingle, state.TargetId));
        BassMix.MixerRemoveChannel(state.JingleStream);
        Bass.StreamFree(state.JingleStream);

        _logger.LogDebug("Jingle finished on {TargetType} {TargetId}, duck released",
            state.TargetType, state.TargetId);

        // publish with isPlaying=false for the specific target that just ended
        Jingle? jingle;
        // If the jingle was deleted in the meantime, the duck is still released but no state event
        // is published.
        lock (_lock) { _jingles.TryGetValue(state.JingleId, out jingle); }

        if (jingle is not null)
        {
            _ = _eventPublisher.PublishAsync(new JingleStateChangedEvent
            {
                JingleId = jingle.Id,
                JingleName = jingle.Name,
                IsPlaying = false,
                TargetType = state.TargetType,
                TargetIds = new HashSet<Guid> { state.TargetId }
            });
        }
    }

    /// <summary>
    /// The caller must hold _lock; the keys are copied to a list first because removing entries
    /// while enumerating a Dictionary throws.
    /// </summary>
    private void StopAllForJingle(Guid jingleId)
    {
        // find all targets currently playing this jingle and stop them
        var targetsToStop = _activeJingles
            .Where(kv => kv.Value.JingleId == jingleId)
            .Select(kv => kv.Key)
            .ToList();

        foreach (var targetId in targetsToStop)
        {
            if (_activeJingles.TryGetValue(targetId, out var state))
            {
                CleanupActiveJingle(state);
                _activeJingles.Remove(targetId);
            }
        }
    }

    private void CleanupActiveJingle(ActiveJingleState state)
    {
        ReleaseDuck(state.TargetType, new DuckerKey(DuckerKind.Jingle, state.TargetId));

        // The sync is removed before the stream is freed so OnJingleEnd does not fire for a stream
        // that is being stopped; 0 means no sync was set.
        if (state.EndSyncHandle != 0)
            Bass.ChannelRemoveSync(state.JingleStream, state.EndSyncHandle);

        BassMix.MixerRemoveChannel(state.JingleStream);
        Bass.StreamFree(state.JingleStream);
    }

    /// <summary>
    /// Calls the release that matches how PlayOnTarget registered the duck, source for players and
    /// splitter for zones, then publishes a release at level 1.
    /// </summary>
    private void ReleaseDuck(JingleTargetType targetType, DuckerKey key)
    {
        if (targetType == JingleTargetType.Players)
            _duckingCoordinator.ReleaseSourceDucker(key);
        else
            _duckingCoordinator.ReleaseSplitterDucker(key);

        _ = _eventPublisher.PublishAsync(new DuckingChangedEvent
        {
            SourcePlayerId = key.OwnerId,
            Cause = "Jingle",
            IsDucking = false,
            DuckLevel = 1f
        });
    }

    /// <summary>
    /// Publishes the duck start with the jingle's level and the players and zones affected, keyed
    /// by the target id.
    /// </summary>
    private void PublishDuckingChanged(
        Guid targetId, Jingle jingle, bool isDucking,
        HashSet<Guid> duckedPlayerIds, HashSet<Guid> zoneIds)
    {
        _ = _eventPublisher.PublishAsync(new DuckingChangedEvent
        {
            SourcePlayerId = targetId,
            Cause = "Jingle",
            SourceName = jingle.Name,
            IsDucking = isDucking,
            DuckLevel = jingle.DuckLevel,
            DuckedPlayerIds = duckedPlayerIds,
            ZoneIds = zoneIds
        });
    }
}
