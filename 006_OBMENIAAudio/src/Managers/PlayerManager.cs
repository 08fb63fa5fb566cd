/*
 * Keeps the registry of players for the audio layer: each player's entity, its name and a
 * PlayerState holding its BASS handles, all keyed by player id and mostly guarded by one lock.
 * EnsureInitialized, run on each create, hands GetStreamHandle and a name lookup to a concrete
 * MatrixRouter so the router can pull each player's current stream on demand. Creation registers
 * an empty PlayerState and announces a Stopped to Stopped state event. Updates replace the stored
 * entity and send its gain through the ducking coordinator, or straight to the router when none is
 * set. Every published state change also resyncs microphone ducking: a Playing input with
 * AutoDuckOthers ducks each non-input player paired with a zone the microphone is routed to.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ManagedBass;
using ManagedBass.Mix;
using OBMENIA.Audio.Capture.AirPlay;
using OBMENIA.Audio.Capture.ProcessLoopback;
using OBMENIA.AirPlay;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Utils;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Manages audio player instances, including Bass stream playback and state management.
/// </summary>
public sealed partial class PlayerManager : IPlayerManager
{
    private readonly ILogger<PlayerManager> _logger;
    private readonly IMatrixRouter _matrixRouter;
    private readonly IAudioEngine _audioEngine;
    private readonly IPlaylistManager _playlistManager;
    private readonly IEventPublisher _eventPublisher;
    /// <summary>
    /// The internet monitor, capture, session watcher, AirPlay factory and SoundMachine
    /// dependencies are optional constructor arguments and stay null when not supplied.
    /// </summary>
    private readonly IInternetMonitor? _internetMonitor;
    private readonly IProcessLoopbackCapture? _processLoopback;
    private readonly AudioSessionWatcher? _sessionWatcher;
    private readonly IAirPlayReceiverFactory? _airPlayFactory;
    private readonly ISoundMachinePlayback? _soundMachine;
    private readonly Dictionary<Guid, IProcessCaptureHandle> _processLoopbackHandles = new();
    private readonly Dictionary<Guid, AirPlayCapture> _airPlayCaptures = new();
    private readonly Dictionary<Guid, (byte[] Bytes, string ContentType)> _airPlayArtwork = new();
    /// <summary>
    /// In the code here, _lock guards _players, _playerStates and _asioChannelMap; _playerNames is
    /// a ConcurrentDictionary, so the name getter given to the router reads it without taking the
    /// lock.
    /// </summary>
    private readonly Lock _lock = new();
    internal const string PlaybackLicenseMessage = "Playback requires a valid license";
    /// <summary>
    /// Each license delegate starts out returning true, so the matching feature is allowed by
    /// default.
    /// </summary>
    private Func<bool> _isPlaybackLicensed = () => true;
    internal const string DeviceLoopbackLicenseMessage = "Device loopback capture requires a license upgrade";
    internal const string ProcessLoopbackLicenseMessage = "Per-application capture requires a license upgrade";
    private Func<bool> _isDeviceLoopbackLicensed = () => true;
    private Func<bool> _isProcessLoopbackLicensed = () => true;
    internal const string AirPlayLicenseMessage = "AirPlay input requires a license upgrade";
    private Func<bool> _isAirPlayLicensed = () => true;
    /// <summary>
    /// Defaults to 0, which CreateCore treats as no AirPlay limit because its check needs a maximum
    /// above 0.
    /// </summary>
    private Func<int> _maxAirPlayPlayers = () => 0;

    // The AirPlay input limit message for a tier's player maximum.
    internal static string AirPlayLimitMessage(int max) => $"AirPlay input limit reached for your license ({max})";

    private readonly HashSet<Guid> _loadingPlayers = new();
    private readonly Dictionary<Guid, Player> _players = new();
    private readonly ConcurrentDictionary<Guid, string> _playerNames = new();
    /// <summary>
    /// Set only once a concrete MatrixRouter has received its callbacks, so with any other router
    /// EnsureInitialized tries again on every create.
    /// </summary>
    private bool _initialized;
    private readonly FailoverResumeTracker _failoverResume = new();
    /// <summary>
    /// Per-player BASS handles (current stream, crossfade next stream, output mixer); a handle of 0
    /// means none, and every lookup here treats a missing entry as 0.
    /// </summary>
    private readonly Dictionary<Guid, PlayerState> _playerStates = new();
    private DuckingCoordinator? _duckingCoordinator;
    private AppSettings _settings = new();

    private const float MinCrossfadeTargetHeadroomSeconds = 1f;

    private const float CrossfadePreloadLeadSeconds = 25f;

    internal TimeSpan CrossfadePreloadRetryDelay { get; set; } = TimeSpan.FromSeconds(5);

    // Half the configured crossfade duration; 0 when crossfade is off.
    private static float StreamDropFadeInSeconds(Player player)
        => player.CrossfadeDuration > 0f ? player.CrossfadeDuration / 2f : 0f;
    private readonly ConcurrentDictionary<Guid, VolumeLogEntry> _volumeLogTimers = new();
    private readonly Dictionary<Guid, int> _inputPushStreams = new();
    private readonly Dictionary<Guid, int> _wasapiDeviceMap = new(); // playerId -> BASS WASAPI device number
    private readonly Dictionary<Guid, (int Device, int Channel)> _asioChannelMap = new(); // playerId -> (device, channel)
    private readonly Dictionary<Guid, int> _inputPushStreamsRight = new(); // playerId -> right channel stream handle
    private readonly AsioChannelUseCounter _asioChannelUseCounts = new();

    // WASAPI shared capture streams, keyed by BASS device number.
    private readonly Dictionary<int, SharedWasapiCapture> _activeWasapiCaptures = new();

    // Per-player assignment locks.
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _assignLocks = new();

    // SoundMachine licensing and status messages.
    internal const string SoundMachineLicenseMessage = "SoundMachine requires a license upgrade";
    internal const string SoundMachineUnavailableMessage = "SoundMachine is not available";
    internal const string SoundMachineDownloadFailingMessage = "SoundMachine tracks cannot be downloaded right now; retrying";
    internal const string SoundMachineNoSongMessage = "No SoundMachine song is playing.";
    internal const string SoundMachineMessagePlayingMessage = "Not available while a message is playing.";
    private const int MaxSoundMachineLoadFailures = 3;
    private Func<bool> _isSoundMachineLicensed = () => true;
    private int _soundMachineSubscribed;

    /// <summary>
    /// Only stores its dependencies; the router callbacks are wired later by EnsureInitialized, not
    /// here.
    /// </summary>
    public PlayerManager(
        ILogger<PlayerManager> logger,
        IMatrixRouter matrixRouter,
        IAudioEngine audioEngine,
        IPlaylistManager playlistManager,
        IEventPublisher eventPublisher,
        IInternetMonitor? internetMonitor = null,
        IProcessLoopbackCapture? processLoopback = null,
        AudioSessionWatcher? audioSessionWatcher = null,
        IAirPlayReceiverFactory? airPlayFactory = null,
        ISoundMachinePlayback? soundMachine = null)
    {
        _logger = logger;
        _matrixRouter = matrixRouter;
        _audioEngine = audioEngine;
        _playlistManager = playlistManager;
        _eventPublisher = eventPublisher;
        _internetMonitor = internetMonitor;
        _processLoopback = processLoopback;
        _sessionWatcher = audioSessionWatcher;
        _airPlayFactory = airPlayFactory;
        _soundMachine = soundMachine;
    }

    private void EnsureInitialized()
    {
        if (_initialized) return;
        // Only the concrete MatrixRouter exposes the callback setters; with another IMatrixRouter
        // nothing is wired and the router cannot pull player streams from here.
        if (_matrixRouter is MatrixRouter mr)
        {
            mr.SetPlayerStreamGetter(GetStreamHandle);
            mr.SetPlayerNameGetter(id => _playerNames.GetValueOrDefault(id));
            _initialized = true;
            _logger.LogDebug("PlayerManager initialized with MatrixRouter callback");
        }
    }

    /// <summary>
    /// Swaps the settings reference; nothing here reapplies existing gains, so a changed
    /// VolumeScale reaches a player's matrix gain the next time BaseGain is computed, as in
    /// UpdateAsync.
    /// </summary>
    public void SetSettings(AppSettings settings) => _settings = settings;

    /// <summary>Wires the ducking coordinator and gives it the players' source handles.</summary>
    public void SetDuckingCoordinator(DuckingCoordinator coordinator)
    {
        _duckingCoordinator = coordinator;
        // Only the source handle getter is passed; the coordinator pulls each player's current and
        // crossfade streams through GetPlayerSourceHandles, which takes _lock.
        coordinator.Attach(null, null, GetPlayerSourceHandles);
    }

    // Player's effective gain (mute beats level) shared by creation defaults and coordinator registration.
    private float BaseGain(Player player)
        => player.IsMuted ? 0f : VolumeHelper.ToLinear(player.Volume.Value, _settings.VolumeScale);

    // Apply a player's gain through the ducking coordinator (its base, since ducking owns the
    // matrix during ducks); direct matrix write when sidechain isn't wired.
    private void ApplyPlayerVolume(Guid playerId, float baseGain)
    {
        // With neither a coordinator nor a concrete MatrixRouter, the gain is computed but not
        // applied anywhere.
        if (_duckingCoordinator is { } c)
        {
            c.SetPlayerBaseVolume(playerId, baseGain);
        }
        else if (_matrixRouter is MatrixRouter mr)
        {
            mr.SetPlayerVolume(playerId, baseGain);
        }
    }

    private void PublishStateChangeEvent(Guid playerId, string playerName, PlaybackState oldState, PlaybackState newState)
    {
        // The snapshot feeds only the log line and the stop reason; an unknown player logs volume
        // 0 and track "-", and a player without a track falls back to its StationName.
        _players.TryGetValue(playerId, out var playerSnapshot);
        var volumePercent = playerSnapshot?.Volume.Value ?? 0;
        var logTrack = playerSnapshot?.CurrentTrack ?? playerSnapshot?.StationName;
        if (oldState != newState)
            _logger.LogInformation("Player '{PlayerName}' ({PlayerId}) state: {OldState} -> {NewState} | vol={Volume:F2} track={Track}",
                playerName, playerId, oldState, newState, volumePercent, logTrack ?? "-");
        else
            _logger.LogDebug("Player '{PlayerName}' ({PlayerId}) state: {State} | vol={Volume:F2} track={Track}",
                playerName, playerId, newState, volumePercent, logTrack ?? "-");

        // StopReason.None is sent as null, so subscribers see a reason only when a real stop cause
        // was recorded.
        var stopReason = playerSnapshot?.LastStopReason is { } sr && sr != StopReason.None ? sr : (StopReason?)null;

        var evt = new PlayerStateChangedEvent
        {
            PlayerId = playerId,
            OldState = oldState,
            NewState = newState,
            StopReason = stopReason
        };
        // Fire-and-forget: the returned task is discarded, so a failing publish never reaches this
        // caller.
        _ = _eventPublisher.PublishAsync(evt);

        // Ducking is resynced only on real transitions; a same-state republish, such as
        // CreateCore's Stopped to Stopped, leaves any duck untouched.
        if (oldState != newState)
        {
            SyncMicrophoneDuck(playerId, newState);
        }
    }

    // Republish moved playlists (only on actual movement) so clients stamp PlaylistIndex at real listen time.
    private void PublishPlaylistIndexChanged(Playlist? playlist, int previousIndex)
    {
        // No event for a null playlist or an unmoved position, e.g. previousIndex 3 with
        // CurrentIndex still 3.
        if (playlist is null) return;
        if (playlist.CurrentIndex == previousIndex) return;
        _logger.LogDebug("Playlist {PlaylistId} position moved {Old} -> {New}, publishing PlaylistChangedEvent",
            playlist.Id, previousIndex, playlist.CurrentIndex);
        _ = _eventPublisher.PublishAsync(new PlaylistChangedEvent { PlaylistId = playlist.Id });
    }

    /// <summary>
    /// Applies or releases a microphone's splitter duck from its tracked state: a Playing
    /// ducking microphone ducks its routed players, anything else releases.
    /// </summary>
    private void SyncMicrophoneDuck(Guid playerId, PlaybackState newState)
    {
        // Without a coordinator nothing is released or published, not even a DuckingChangedEvent.
        if (_duckingCoordinator is not { } coord) return;
        var key = new DuckerKey(DuckerKind.Microphone, playerId);

        Player? micSnapshot;
        using (_lock.EnterScope())
            _players.TryGetValue(playerId, out micSnapshot);

        // A removed player, a non-Playing state or a player that isn't a ducking microphone
        // releases the key, so a microphone going Paused or Stopped lifts its duck; this branch
        // also runs and publishes for ordinary players' transitions, sending isDucking false,
        // level 1 and empty sets.
        if (micSnapshot is null || newState != PlaybackState.Playing || !IsDuckingMicrophone(micSnapshot))
        {
            coord.ReleaseSplitterDucker(key);
            PublishDuckingChanged(playerId, false, 1f, [], []);
            return;
        }

        EngageMicrophoneDuck(coord, micSnapshot);
    }

    /// <summary>
    /// Publishes a <see cref="DuckingChangedEvent"/> so the UI can drive its microphone indicator.
    /// </summary>
    private void PublishDuckingChanged(Guid sourcePlayerId, bool isDucking, float duckLevel, HashSet<Guid> duckedPlayerIds, HashSet<Guid> zoneIds, string sourceName = "")
    {
        // Cause is always "Microphone", since only microphone ducks are announced from here.
        _ = _eventPublisher.PublishAsync(new DuckingChangedEvent
        {
            SourcePlayerId = sourcePlayerId,
            Cause = "Microphone",
            SourceName = sourceName,
            IsDucking = isDucking,
            DuckLevel = duckLevel,
            DuckedPlayerIds = duckedPlayerIds,
            ZoneIds = zoneIds
        });
    }

    /// <summary>
    /// A ducking microphone is an Input player whose AutoDuckOthers flag is on; other inputs play
    /// without ducking anyone.
    /// </summary>
    private static bool IsDuckingMicrophone(Player player)
        => player.Type == SourceType.Input && player.AutoDuckOthers;

    /// <summary>
    /// Engages <paramref name="microphone"/>'s splitter duck: every non-microphone player paired
    /// with a zone this microphone is routed to is registered as a splitter route.
    /// </summary>
    private void EngageMicrophoneDuck(DuckingCoordinator coordinator, Player microphone)
    {
        // Without the concrete router there is no zone routing to read, so an existing duck stays
        // registered and no event is published.
        if (_matrixRouter is not MatrixRouter mr)
        {
            return;
        }

        var routedZones = mr.GetPlayerZones(microphone.Id);
        // An unrouted microphone releases its key here without publishing, unlike the empty-pairs
        // case below, which also announces isDucking false.
        if (routedZones.Count == 0)
        {
            coordinator.ReleaseSplitterDucker(new DuckerKey(DuckerKind.Microphone, microphone.Id));
            return;
        }

        var pairs = new List<(Guid PlayerId, Guid ZoneId)>();
        foreach (var zoneId in routedZones)
        {
            // Each splitter pair in a routed zone is a ducking candidate; the microphone itself,
            // ids not in _players and other Input players are skipped, so microphones don't duck
            // one another through this path.
            foreach (var (playerId, _) in mr.GetZoneSplitterPairs(zoneId))
            {
                if (playerId == microphone.Id) continue;
                // The lock is held per lookup only, so the router calls in the loops run outside
                // _lock.
                using (_lock.EnterScope())
                {
                    if (!_players.TryGetValue(playerId, out var player) || player.Type == SourceType.Input) continue;
                }
                // A player in two routed zones gives two pairs, e.g. player P in zones A and B
                // gives (P,A) and (P,B); the sets in the published event collapse them to one
                // player id and two zone ids.
                pairs.Add((playerId, zoneId));
            }
        }

        var key = new DuckerKey(DuckerKind.Microphone, microphone.Id);
        if (pairs.Count == 0)
        {
            coordinator.ReleaseSplitterDucker(key);
            PublishDuckingChanged(microphone.Id, false, 1f, [], [], "");
            return;
        }

        // The microphone's own DuckLevel and DuckFadeMs set the attenuation and fade for all its
        // pairs.
        coordinator.RegisterSplitterDucker(key, pairs, microphone.DuckLevel, microphone.DuckFadeMs);
        _logger.LogInformation(
            "Microphone '{Name}' ({Id}) ducking {Count} player/zone pair(s) at {Level}",
            microphone.Name, microphone.Id, pairs.Count, microphone.DuckLevel);

        // Pair-less microphones return earlier so isDucking is always true here.
        PublishDuckingChanged(
            microphone.Id,
            true,
            microphone.DuckLevel,
            new HashSet<Guid>(pairs.Select(static t => t.PlayerId)),
            new HashSet<Guid>(pairs.Select(static t => t.ZoneId)),
            microphone.Name);
    }

    // Re-engages every playing ducking microphone so its splitter pairs follow the current routing.
    public void RefreshMicrophoneDucks()
    {
        if (_duckingCoordinator is not { } coord)
        {
            return;
        }

        List<Player> microphones;
        // Microphones are copied under the lock and engaged outside it, because
        // EngageMicrophoneDuck takes _lock for each pair; microphones that aren't Playing are not
        // touched here.
        using (_lock.EnterScope())
            microphones = _players.Values
                .Where(p => IsDuckingMicrophone(p) && p.State == PlaybackState.Playing)
                .ToList();

        foreach (var microphone in microphones)
        {
            EngageMicrophoneDuck(coord, microphone);
        }
    }

    /// <summary>
    /// Re-evaluates one player's duck from its current state, so a Playing microphone whose
    /// AutoDuckOthers was just switched off releases; unknown ids are ignored.
    /// </summary>
    public void ApplyDuckingSettings(Guid playerId)
    {
        Player? playerSnapshot;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(playerId, out playerSnapshot))
            {
                return;
            }
        }

        SyncMicrophoneDuck(playerId, playerSnapshot.State);
    }

    public Task<IReadOnlyList<Player>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using (_lock.EnterScope())
        {
            // Returns a new list holding the same Player instances, so callers can enumerate it
            // while players are added or removed.
            return Task.FromResult<IReadOnlyList<Player>>(_players.Values.ToList());
        }
    }

    /// <summary>
    /// Per-player active stream handle. Output-mixer handle wins over the live decode handle.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> GetActivePlayerStreams()
    {
        using (_lock.EnterScope())
        {
            var snapshot = new Dictionary<Guid, int>();
            // The mixer wins when present, e.g. mixer 12 and stream 7 map to 12, while mixer 0 and
            // stream 7 map to 7; players with both handles 0 are left out.
            foreach (var (playerId, state) in _playerStates)
            {
                if (state.OutputMixerHandle != 0)
                {
                    snapshot[playerId] = state.OutputMixerHandle;
                }
                else if (state.StreamHandle != 0)
                {
                    snapshot[playerId] = state.StreamHandle;
                }
            }
            return snapshot;
        }
    }

    /// <summary>
    /// Same mixer-over-stream choice as GetActivePlayerStreams, returning 0 for unknown players;
    /// this is the getter EnsureInitialized hands to MatrixRouter.
    /// </summary>
    internal int GetStreamHandle(Guid playerId)
    {
        using (_lock.EnterScope())
        {
            return _playerStates.TryGetValue(playerId, out var s)
                ? (s.OutputMixerHandle != 0 ? s.OutputMixerHandle : s.StreamHandle)
                : 0;
        }
    }

    /// <summary>Per-player ASIO source channels; null when no ASIO input is bound.</summary>
    public (int DeviceIndex, int ChannelIndex)? GetAsioInputInfo(Guid playerId)
    {
        using (_lock.EnterScope())
        {
            return _asioChannelMap.TryGetValue(playerId, out var info) ? info : null;
        }
    }

    public int GetOutputMixerHandle(Guid playerId)
    {
        using (_lock.EnterScope())
        {
            return _playerStates.TryGetValue(playerId, out var s) ? s.OutputMixerHandle : 0;
        }
    }

    /// <summary>
    /// Source streams feeding a player (current stream and crossfade target).
    /// </summary>
    public IReadOnlyList<int> GetPlayerSourceHandles(Guid playerId)
    {
        using (_lock.EnterScope())
        {
            // An unknown player yields an empty array; otherwise the current stream comes first,
            // then the crossfade target, each left out when its handle is 0.
            if (!_playerStates.TryGetValue(playerId, out var s))
                return Array.Empty<int>();
            var list = new List<int>();
            if (s.StreamHandle != 0) list.Add(s.StreamHandle);
            if (s.NextStreamHandle != 0) list.Add(s.NextStreamHandle);
            return list;
        }
    }

    /// <summary>
    /// Reuses the existing mixer unless it is missing or BASS reports it stopped; the requested
    /// sampleRate matters only when a new mixer is made, so an existing mixer is returned at
    /// whatever rate it has.
    /// </summary>
    private int GetOrCreateOutputMixer(Guid playerId, PlayerState state, int sampleRate = 48000)
    {
        if (state.OutputMixerHandle == 0 || Bass.ChannelIsActive(state.OutputMixerHandle) == ManagedBass.PlaybackState.Stopped)
        {
            if (state.OutputMixerHandle != 0)
            {
                // The stopped mixer is freed before its handle is overwritten, so its BASS handle
                // isn't left allocated.
                Bass.StreamFree(state.OutputMixerHandle);
            }
            // A stereo float decode mixer: Decode means it is pulled by a downstream consumer
            // rather than played on its own, and MixerNonStop keeps it producing output when it
            // has no sources. On failure the handle stays 0 and is returned as 0.
            state.OutputMixerHandle = BassMix.CreateMixerStream(sampleRate, 2, BassFlags.Decode | BassFlags.Float | BassFlags.MixerNonStop);
            var name = _playerNames.GetValueOrDefault(playerId, "?");
            if (state.OutputMixerHandle != 0)
                _logger.LogDebug("Player '{Name}' ({Id}) created output mixer {Handle} at {SampleRate} Hz", name, playerId, state.OutputMixerHandle, sampleRate);
            else
                _logger.LogError("Player '{Name}' ({Id}) failed to create output mixer at {SampleRate} Hz: {Error}", name, playerId, sampleRate, Bass.LastError);
        }
        return state.OutputMixerHandle;
    }

    private bool AddStreamToOutputMixer(int mixerHandle, int streamHandle)
    {
        // MixerChanMatrix enables the per-channel matrix that the mono mapping below sets;
        // MixerChanBuffer is passed with it on every add.
        var addFlags = BassFlags.MixerChanBuffer | BassFlags.MixerChanMatrix;
        if (!BassMix.MixerAddChannel(mixerHandle, streamHandle, addFlags))
            return false;
        // A mono source gets the matrix {{1},{1}}, copying its single channel to both left and
        // right outputs; if ChannelGetInfo fails, the stream stays added with no matrix set.
        if (Bass.ChannelGetInfo(streamHandle, out var info) && info.Channels == 1)
        {
            var mono = new float[,] { { 1f }, { 1f } };
            Interop.BassMixAot.ChannelSetMatrix(streamHandle, mono);
        }
        return true;
    }

    public Task<Player?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using (_lock.EnterScope())
        {
            _players.TryGetValue(id, out var player);
            return Task.FromResult(player);
        }
    }

    // User/import create: enforces the tier's AirPlay input limit. Restore
    // (RestoreAsync) never enforces a cut-off.
    public Task<Player> CreateAsync(Player player, CancellationToken cancellationToken = default)
        => CreateCore(player, enforceLimits: true);

    public Task<Player> RestoreAsync(Player player, CancellationToken cancellationToken = default)
        => CreateCore(player, enforceLimits: false);

    /// <summary>
    /// Shared by create and restore; a duplicate id throws before any limit check, and nothing is
    /// registered when either check throws.
    /// </summary>
    private Task<Player> CreateCore(Player player, bool enforceLimits)
    {
        EnsureInitialized();

        using (_lock.EnterScope())
        {
            if (_players.ContainsKey(player.Id))
            {
                throw new InvalidOperationException($"Player with ID {player.Id} already exists");
            }

            // Refuse before the player is registered.
            if (enforceLimits && player.Type == SourceType.AirPlay)
            {
                var airPlayMax = _maxAirPlayPlayers();
                var airPlayActive = CountAirPlayPlayersLocked();
                // With a maximum of 2 and 2 AirPlay players already registered the create throws;
                // a maximum of 0 never blocks.
                if (airPlayMax > 0 && airPlayActive >= airPlayMax)
                {
                    _logger.LogWarning("Player '{Name}' ({Id}) not created: {Reason}",
                        player.Name, player.Id, AirPlayLimitMessage(airPlayMax));
                    throw new InvalidOperationException(AirPlayLimitMessage(airPlayMax));
                }
            }

            // Entity, name and an empty PlayerState are registered together under the lock, so
            // handle lookups return 0 rather than failing for a new player.
            _players[player.Id] = player;
            _playerNames[player.Id] = player.Name;
            _playerStates[player.Id] = new PlayerState();

            _logger.LogInformation("Created player '{Name}' ({Id})", player.Name, player.Id);
        }

        // The Stopped to Stopped event runs after the lock is released and announces the player
        // without changing any duck.
        PublishStateChangeEvent(player.Id, player.Name, PlaybackState.Stopped, PlaybackState.Stopped);

        return Task.FromResult(player);
    }

    // Number of AirPlay players; caller holds the lock.
    private int CountAirPlayPlayersLocked()
    {
        var count = 0;
        // Counts every registered AirPlay player whatever its playback state.
        foreach (var p in _players.Values)
        {
            if (p.Type == SourceType.AirPlay)
                count++;
        }
        return count;
    }

    // The active tier's AirPlay player maximum (0 unlimited) and the current AirPlay player count.
    public int MaxAirPlayPlayers => _maxAirPlayPlayers();

    public int AirPlayPlayerCount
    {
        get { using (_lock.EnterScope()) return CountAirPlayPlayersLocked(); }
    }

    public Task UpdateAsync(Player player, CancellationToken cancellationToken = default)
    {
        float baseGain;
        using (_lock.EnterScope())
        {
            // An unknown id throws; the stored entity is replaced whole by the passed instance,
            // not merged with it.
            if (!_players.ContainsKey(player.Id))
                throw new InvalidOperationException($"Player with ID {player.Id} not found");

            _players[player.Id] = player;
            _playerNames[player.Id] = player.Name;
            // Gain is computed under the lock and applied after it is released, e.g. a muted
            // player is sent 0 whatever its Volume.
            baseGain = BaseGain(player);
        }

        // Through the coordinator so an ongoing duck isn't silently overridden.
        ApplyPlayerVolume(player.Id, baseGain);

        _logger.LogDebug("Player '{Name}' ({Id}) volume updated to {Volume}", player.Name, player.Id, player.Volume.Value);

        ScheduleVolumeLog(player.Id, player.Name, player.Volume.Value, player.IsMuted);

        // Published on every update, even when volume and mute are unchanged.
        _ = _eventPublisher.PublishAsync(new PlayerVolumeChangedEvent
        {
            PlayerId = player.Id,
            Volume = player.Volume,
            IsMuted = player.IsMuted
        });
        return Task.CompletedTask;
    }
}
