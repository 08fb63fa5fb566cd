/*
 * Saves, loads and restores the application's workspace. The workspace is a JSON snapshot of
 * devices, zone definitions, players, playlist references, jingles, scheduled tasks, assignments
 * and UI state, gathered from the audio engine and the player, zone, playlist and jingle managers.
 * Saving runs GetCurrentAsync, serializes and writes the file, updates the in-memory state and
 * user settings, then publishes a WorkspaceChangedEvent. Loading is split in two: LoadAsync only
 * reads and normalizes a file, while RestoreAsync tears down the current user-created players and
 * rebuilds runtime state from the loaded object; NewAsync instead clears players, zones and tasks.
 * One lock guards the in-memory workspace, the last restore-mismatch report and the path settings
 * written here, and the setters mark the workspace dirty so the optional auto-save timer knows
 * when to save. SetScheduler must be called first if scheduled tasks are to be written to and
 * reloaded from workspaces.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;
using OBMENIA.Core.Serialization;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Manages workspace save/load operations.
/// </summary>
public sealed class WorkspaceManager : IWorkspaceManager
{
    /// <summary>
    /// Collaborators that the save, restore and reset flows drive in turn; the constructor does not
    /// null-check any of them, so each must be supplied.
    /// </summary>
    private readonly IAudioEngine            audioEngine;
    private readonly IPlayerManager          playerManager;
    private readonly IZoneManager            zoneManager;
    private readonly IPlaylistManager        playlistManager;
    private readonly IJingleManager          jingleManager;
    private readonly IMatrixRouter           matrixRouter;
    private readonly IEventPublisher         eventPublisher;
    private readonly IZoneDefinitionStore    zoneDefinitionStore;
    private readonly IStreamZoneHost         streamZoneHost;
    private readonly ILogger<WorkspaceManager> logger;
    private readonly AppSettings             appSettings;

    /// <summary>
    /// Stamped into every snapshot GetCurrentAsync builds and compared against a loaded file's
    /// version in RestoreAsync; a file whose major.minor is below this, such as "2.0" or "1.0",
    /// gets the crossfade back-fill.
    /// </summary>
    private const string CurrentWorkspaceVersion = "2.1";
    /// <summary>
    /// Guards _currentWorkspace, _lastRestoreMismatch and the appSettings path fields written in
    /// SaveAsync and RestoreAsync; no await happens while it is held, and both the lock statements
    /// and EnterScope use this one instance.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Live workspace state that the setters mutate and the saves read; RestoreAsync replaces it
    /// with the loaded object and NewAsync with a fresh "Untitled" one.
    /// </summary>
    private Workspace    _currentWorkspace = new();
    /// <summary>
    /// Null while auto-save is off; StartAutoSave disposes any previous timer before assigning a
    /// new one.
    /// </summary>
    private Timer?       _autoSaveTimer;
    /// <summary>
    /// Set at the end of RestoreAsync only when zones or input devices were missing, handed out
    /// once by ConsumeRestoreMismatchAsync, which clears it, and also cleared by NewAsync.
    /// </summary>
    private RestoreMismatchInfo? _lastRestoreMismatch;
    /// <summary>
    /// Null until SetScheduler runs; while null, saves fall back to the tasks stored on
    /// _currentWorkspace and restores skip loading tasks.
    /// </summary>
    private IScheduler?  _scheduler;

    /// <summary>
    /// Only stores its dependencies and subscribes to zone definition changes; no audio, file or
    /// settings work happens until a method is called.
    /// </summary>
    public WorkspaceManager(
        IAudioEngine            audioEngine,
        IPlayerManager          playerManager,
        IZoneManager            zoneManager,
        IPlaylistManager        playlistManager,
        IJingleManager          jingleManager,
        IMatrixRouter           matrixRouter,
        IEventPublisher         eventPublisher,
        IZoneDefinitionStore    zoneDefinitionStore,
        IStreamZoneHost         streamZoneHost,
        ILogger<WorkspaceManager> logger,
        AppSettings             appSettings)
    {
        this.audioEngine          = audioEngine;
        this.playerManager        = playerManager;
        this.zoneManager          = zoneManager;
        this.playlistManager      = playlistManager;
        this.jingleManager        = jingleManager;
        this.matrixRouter         = matrixRouter;
        this.eventPublisher       = eventPublisher;
        this.zoneDefinitionStore  = zoneDefinitionStore;
        this.streamZoneHost       = streamZoneHost;
        this.logger               = logger;
        this.appSettings          = appSettings;

        // Zone definition changes are workspace content: mark the workspace dirty so the next save captures them.
        this.zoneDefinitionStore.Changed += OnZoneDefinitionsChanged;
    }

    /// <summary>
    /// Takes the same lock as the setters so that this write to IsDirty does not interleave with a
    /// save or restore reading or replacing the workspace.
    /// </summary>
    private void OnZoneDefinitionsChanged() { using (_lock.EnterScope()) _currentWorkspace.IsDirty = true; }

    /// <summary>
    /// Wires the scheduler so GetCurrentAsync can persist its in-memory tasks into the workspace object.
    /// </summary>
    public void SetScheduler(IScheduler scheduler) => _scheduler = scheduler;

    /// <inheritdoc />
    public string DefaultWorkspacePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBMENIA",
        "default.obmenia");

    /// <summary>
    /// Path to separate user settings file (preserves user settings across workspace changes).
    /// </summary>
    public string UserSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBMENIA",
        "user-settings.json");

    /// <inheritdoc />
    public async Task<Workspace> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        // Each collaborator is awaited in turn and outside the lock, because a lock statement
        // cannot contain an await; only the final assembly from _currentWorkspace happens under
        // the lock.
        var devices       = await audioEngine.GetDevicesAsync(cancellationToken);
        var inputDevices  = await audioEngine.GetInputDevicesAsync(cancellationToken);
        var zoneDefinitions = await zoneDefinitionStore.GetAllAsync(cancellationToken);
        var players       = await playerManager.GetAllAsync(cancellationToken);
        // Only the Ids of these playlists are kept below, because the snapshot stores references
        // rather than embedded playlists.
        var playlists     = await playlistManager.GetAllAsync(true, cancellationToken);
        var jingles       = await jingleManager.GetAllAsync(cancellationToken);

        // Locked so that name, path, dirty flag and UI fields are read as one consistent set, even
        // while the setters run concurrently.
        lock (_lock)
        {
            // Manager results are copied into new lists, but Assignments and UiState are the same
            // objects _currentWorkspace holds, so SetUiStateAsync, which edits UiState in place,
            // also changes a snapshot taken earlier. When a scheduler is wired, its save task is
            // waited on synchronously while the lock is held.
            return new Workspace
            {
                Version         = CurrentWorkspaceVersion,
                Name            = _currentWorkspace.Name,
                Devices         = devices.ToList(),
                InputDevices    = inputDevices.ToList(),
                ZoneDefinitions = zoneDefinitions.ToList(),
                Players         = players.ToList(),
                Playlists       = [],  // Empty for backward compat
                PlaylistIds     = [.. playlists.Select(p => p.Id)],
                Jingles         = [.. jingles],
                Tasks           = _scheduler is not null
                                    ? _scheduler.GetTasksForSaveAsync().GetAwaiter().GetResult()
                                    : _currentWorkspace.Tasks,
                Assignments     = _currentWorkspace.Assignments,
                WindowState     = _currentWorkspace.WindowState,
                LayoutState     = _currentWorkspace.LayoutState,
                UiState         = _currentWorkspace.UiState,
                LastSaved       = _currentWorkspace.LastSaved,
                FilePath        = _currentWorkspace.FilePath,
                IsDirty         = _currentWorkspace.IsDirty
            };
        }
    }

    /// <summary>User-created players (playlist, capture, AirPlay, SoundMachine), as opposed to input/loopback players.</summary>
    internal static bool IsUserCreated(Player p) =>
        p.Type is SourceType.Playlist or SourceType.ProcessLoopback or SourceType.AirPlay or SourceType.SoundMachine;

    /// <summary>
    /// Fresh instance carrying only persistent operator intent. Omits runtime fields
    /// (IsLoopback, IsPlaying, State, Position, RoutedZoneIds, RoutedOutputIds,
    /// OutputVolumeOverrides, PulseAudioMonitorSource) so stale transient values cannot survive
    /// rehydration.
    /// SeekAsync re-applies position; bus routing lives on the zone/AttachToZonesAsync path.
    /// </summary>
    internal static Player CopyForRestore(Player player) => new()
    {
        Id                     = player.Id,
        Name                   = player.Name,
        Type                   = player.Type,
        Volume                 = player.Volume,
        IsMuted                = player.IsMuted,
        CrossfadeDuration      = player.CrossfadeDuration,
        PlaylistId             = player.PlaylistId,
        RoutedZoneIds          = [],
        IsFavorite             = player.IsFavorite,
        IsPflEnabled           = player.IsPflEnabled,
        IsStreamUrlHidden      = player.IsStreamUrlHidden,
        IsFailoverEnabled      = player.IsFailoverEnabled,
        AutoDuckOthers         = player.AutoDuckOthers,
        DuckLevel              = player.DuckLevel,
        DuckFadeMs             = player.DuckFadeMs,
        Agc                    = player.Agc,
        ProcessName            = player.ProcessName,
        IncludeProcessTree     = player.IncludeProcessTree,
        ProcessPidHint         = player.ProcessPidHint,
        LastStopReason         = player.LastStopReason,
        // AirPlay
        AirPlayName            = player.AirPlayName,
        AirPlayPassword        = player.AirPlayPassword,
        AirPlayFollowSenderVolume = player.AirPlayFollowSenderVolume,
        // SoundMachine
        SoundMachineAccountId  = player.SoundMachineAccountId,
        SoundMachineSourceKind = player.SoundMachineSourceKind,
        SoundMachineSourceId   = player.SoundMachineSourceId,
        SoundMachineSourceName = player.SoundMachineSourceName
    };

    /// <inheritdoc />
    public async Task SaveAsync(string filePath, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Starting workspace save to {Path}", filePath);

        // Works on a fresh snapshot, so LastSaved and Name can be stamped on it without touching
        // the live state until the file has been written.
        var workspace = await GetCurrentAsync(cancellationToken);
        workspace.LastSaved = DateTime.UtcNow;
        // The file carries the name the workspace takes from it below, so loading it gives that name back.
        workspace.Name = Path.GetFileNameWithoutExtension(filePath);

        // GetCurrentAsync always sets PlaylistIds, so this logs the number of referenced playlist
        // Ids, never the embedded count.
        logger.LogInformation("Collected workspace state: {PlayerCount} players, {PlaylistCount} playlists, {ZoneCount} zones, {DeviceCount} devices",
            workspace.Players.Count, 
            workspace.PlaylistIds?.Count ?? workspace.Playlists.Count,
            workspace.ZoneDefinitions?.Count ?? 0,
            workspace.Devices.Count);

        // A bare file name such as "show.obmenia" has an empty directory part, so nothing is
        // created and the write goes to the process's current directory.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
            logger.LogDebug("Created directory {Directory}", directory);
        }

        // Serializes through the source-generated ObmeniaJsonContext, the same context LoadAsync
        // reads with, so save and load share one shape.
        var json = JsonSerializer.Serialize(workspace, ObmeniaJsonContext.Default.Workspace);
        logger.LogDebug("Serialized workspace to JSON ({Length} bytes)", json.Length);
        
        // If the write throws, the exception leaves the method before the block below, so the live
        // workspace keeps its old path, name and dirty flag and no event is published.
        await File.WriteAllTextAsync(filePath, json, cancellationToken);
        logger.LogDebug("Wrote workspace file to disk");

        // Only after a successful write does the live workspace take the new path and name and
        // become clean; for a file "Friday.obmenia" in any folder, both the stored Name and the
        // event Name are "Friday".
        lock (_lock)
        {
            _currentWorkspace.FilePath   = filePath;
            _currentWorkspace.Name       = Path.GetFileNameWithoutExtension(filePath);
            _currentWorkspace.LastSaved  = workspace.LastSaved;
            _currentWorkspace.IsDirty    = false;

            // Same directory as computed above, recorded as the last used folder; it is empty for
            // a bare file name.
            var directory2 = Path.GetDirectoryName(filePath);
            // Write directly into appSettings so SaveAppSettings persists it.
            appSettings.LastWorkspacePath  = filePath;
            appSettings.LastUsedDirectory  = directory2;
        }

        // Runs after the lock is released; it writes synchronously and logs instead of throwing,
        // so an ordinary settings error does not fail the save.
        SaveAppSettingsPublic();

        logger.LogInformation("Successfully saved workspace to {Path} ({Size:N0} bytes)", filePath, json.Length);

        // Listeners get the same name, path and timestamp the live workspace now holds, with
        // IsDirty false.
        await eventPublisher.PublishAsync(new WorkspaceChangedEvent
        {
            Name      = Path.GetFileNameWithoutExtension(filePath),
            FilePath  = filePath,
            IsDirty   = false,
            LastSaved = workspace.LastSaved
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Workspace> LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Loading workspace from {Path}", filePath);

        // Checked up front so a missing file gives a FileNotFoundException carrying the path,
        // rather than an error from the read.
        if (!File.Exists(filePath))
        {
            logger.LogError("Workspace file not found: {Path}", filePath);
            throw new FileNotFoundException($"Workspace file not found: {filePath}");
        }

        var json = await File.ReadAllTextAsync(filePath, cancellationToken);
        logger.LogDebug("Read workspace file ({Length} bytes)", json.Length);
        
        // Malformed JSON makes Deserialize throw a JsonException that is not caught here; a null
        // result comes from a file whose content is the JSON literal null.
        var workspace = JsonSerializer.Deserialize(json, ObmeniaJsonContext.Default.Workspace);

        if (workspace is null)
        {
            logger.LogError("Failed to deserialize workspace from {Path}", filePath);
            throw new InvalidOperationException($"Failed to deserialize workspace from {filePath}");
        }

        // The path comes from where the file was actually read, not from the JSON, and a freshly
        // loaded workspace counts as clean.
        workspace.FilePath = filePath;
        workspace.IsDirty  = false;

        // Collections that are null in the file become empty lists, so RestoreAsync and
        // CheckDeviceMismatchAsync can enumerate them without null checks.
        workspace.Devices         ??= [];
        workspace.InputDevices    ??= [];
        workspace.ZoneDefinitions ??= [];
        workspace.Players         ??= [];
        workspace.Playlists       ??= [];
        workspace.PlaylistIds     ??= [];
        workspace.Tasks           ??= [];
        workspace.Jingles         ??= [];
        workspace.Assignments     ??= [];

        // NOTE: Playback position and state are restored per-player in RestoreAsync.

        logger.LogInformation("Loaded workspace from {Path}: {Name} (v{Version}) - {PlayerCount} players, {PlaylistCount} playlists, {ZoneCount} zones, {DeviceCount} devices",
            filePath, 
            workspace.Name, 
            workspace.Version,
            workspace.Players.Count, 
            workspace.Playlists.Count,
            workspace.ZoneDefinitions?.Count ?? 0,
            workspace.Devices.Count);

        // Nothing in the running system has changed yet: applying the workspace is left to
        // RestoreAsync, and CheckDeviceMismatchAsync can inspect it first.
        return workspace;
    }

    /// <inheritdoc />
    public async Task RestoreAsync(Workspace workspace, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Starting workspace restore: {Name} (v{Version})",
            workspace.Name, workspace.Version);
        
        // For a workspace from LoadAsync, PlaylistIds is never null, so this is the Id count even
        // when it is zero.
        var playlistCount = workspace.PlaylistIds?.Count ?? workspace.Playlists.Count;
        logger.LogInformation("Workspace contains: {PlayerCount} players, {PlaylistCount} playlists, {ZoneCount} zones, {DeviceCount} devices",
            workspace.Players.Count, playlistCount, workspace.ZoneDefinitions?.Count ?? 0, workspace.Devices.Count);

        // Migrate workspaces older than the current version: back-fill playlist players whose crossfade was
        // stored as 0 with the current global default.
        if (IsOlderThan(workspace.Version, CurrentWorkspaceVersion) && appSettings.DefaultCrossfadeDuration > 0f)
        {
            // Example: a "2.0" file with DefaultCrossfadeDuration 3 turns every playlist player
            // saved with crossfade 0 into 3 and leaves the others alone. A global default of 0
            // skips the block, and a "2.1" file keeps its 0 values. The players are edited on the
            // workspace object itself, so they are restored with the new value.
            var migrated = 0;
            foreach (var p in workspace.Players)
                if (p.Type == SourceType.Playlist && p.CrossfadeDuration == 0f)
                {
                    p.CrossfadeDuration = appSettings.DefaultCrossfadeDuration;
                    migrated++;
                }

            if (migrated > 0)
                logger.LogInformation("Crossfade migration (v{From}→v{To}): backfilled {Count} player(s) from global default {Default}s",
                    workspace.Version, CurrentWorkspaceVersion, migrated, appSettings.DefaultCrossfadeDuration);
        }

        // First, stop and delete playlist-created players (NOT input/loopback players)
        var existingPlayers = await playerManager.GetAllAsync(cancellationToken);

        // Separate user-created players from input/loopback players.
        var playlistPlayers = existingPlayers.Where(IsUserCreated).ToList();
        // Every SourceType that IsUserCreated rejects counts as input/loopback; these players are
        // kept through the restore and only get settings and routes applied later.
        var inputPlayers    = existingPlayers.Where(p => IsUserCreated(p) == false).ToList();

        logger.LogDebug("Stopping {PlaylistCount} playlist players (preserving {InputCount} input/loopback players)",
            playlistPlayers.Count, inputPlayers.Count);

        // The current user-created players are torn down in three passes over this same snapshot:
        // stop all, clear their matrix routes, and, after the playlist step, delete them. Each
        // call has its own try, so one failing player is logged and the rest continue.
        foreach (var player in playlistPlayers)
        {
            try
            {
                await playerManager.StopAsync(player.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to stop player {Id} during restore", player.Id);
            }
        }

        logger.LogDebug("Clearing routes for {PlaylistCount} playlist players", playlistPlayers.Count);

        foreach (var player in playlistPlayers)
        {
            try
            {
                // Clear all routes for playlist players
                await matrixRouter.ClearPlayerRoutesAsync(player.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to clear routes for player {Id} during restore", player.Id);
            }
        }

        // Version 1.0 workspaces embed their playlists; newer ones reference playlists kept in the database.
        var usesPlaylistDatabase = workspace.Version != "1.0" || workspace.PlaylistIds is { Count: > 0 };
        // Only a file stamped "1.0" with no playlist Ids takes the embedded path; any other
        // version, or a 1.0 file that does list Ids, keeps the playlists already in the database.
        if (usesPlaylistDatabase)
        {
            // Database playlists are left as they are; this fetch only feeds the log line.
            var databasePlaylists = await playlistManager.GetAllAsync(true, cancellationToken);
            logger.LogInformation("v2.0 workspace: {Count} playlists already in database", databasePlaylists.Count);
        }
        else
        {
            // Embedded path: every playlist in the database is deleted, then the file's playlists
            // are created again. The database ends up with the workspace's set plus any that
            // failed to delete, minus any that failed to create.
            var existingPlaylists = await playlistManager.GetAllAsync(true, cancellationToken);
            logger.LogDebug("Deleting {PlaylistCount} existing playlists", existingPlaylists.Count);

            foreach (var playlist in existingPlaylists)
            {
                try
                {
                    await playlistManager.DeleteAsync(playlist.Id, cancellationToken);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to delete playlist {Id} during restore", playlist.Id);
                }
            }

            logger.LogDebug("Recreating {PlaylistCount} playlists", workspace.Playlists.Count);
            var restoredPlaylists = 0;
            foreach (var playlist in workspace.Playlists)
            {
                try
                {
                    // Each embedded playlist is passed to CreateAsync as it was deserialized; a
                    // failure is logged and skipped, and the total below shows how many were
                    // created.
                    await playlistManager.CreateAsync(playlist, cancellationToken);
                    restoredPlaylists++;
                    logger.LogDebug("Restored playlist {Name} ({TrackCount} tracks)", playlist.Name, playlist.Tracks.Count);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to restore playlist {Id}: {Name}", playlist.Id, playlist.Name);
                }
            }
            logger.LogInformation("Restored {RestoredCount} of {TotalCount} playlists",
                restoredPlaylists, workspace.Playlists.Count);
        }

        logger.LogDebug("Deleting {PlaylistCount} playlist players (preserving {InputCount} input/loopback players)",
            playlistPlayers.Count, inputPlayers.Count);

        // Deletion comes only after the playlist step, and works on players already stopped and
        // unrouted by the two passes above.
        foreach (var player in playlistPlayers)
        {
            try
            {
                await playerManager.DeleteAsync(player.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to delete player {Id} during restore", player.Id);
            }
        }

        // ZONES are SYSTEM CONFIGURATION (like output devices). They exist regardless of workspace.
        //
        // Restore the zone DEFINITIONS into the workspace-agnostic store first.
        // Known zones found on this system: assigned, audio built.
        // Known zones absent: kept as offline definitions (IsAssigned = false).
        var savedZoneDefs = workspace.ZoneDefinitions ?? new List<ZoneDefinition>();
        // Players are attached to these zone Ids further down, so the definitions are loaded into
        // the store before any player is restored.
        zoneDefinitionStore.LoadFromWorkspace(savedZoneDefs);

        // Realize the newly assigned zones' audio (matrix topology + builder wiring).
        if (audioEngine.IsInitialized)
        {
            // Skipped when the engine is not initialized, in which case only the stream zone host
            // is synced below.
            await audioEngine.RealizeZonesAsync(cancellationToken);
            await zoneManager.ReapplyAllZoneAudioAsync(cancellationToken);
        }
        await streamZoneHost.SyncAsync(cancellationToken);

        // The assigned count comes from the zone manager after realization, and the offline figure
        // is the saved total minus that count.
        var currentZones = await zoneManager.GetAllAsync(cancellationToken);
        var assignedCount = currentZones.Count(z => z.IsAssigned);
        logger.LogInformation("Restored {Total} zone definitions ({Assigned} assigned to present devices, {Offline} offline)",
            savedZoneDefs.Count, assignedCount, savedZoneDefs.Count - assignedCount);

        // Build a lookup dictionary for O(1) zone ID mapping instead of O(n) lookups per player route
        var savedToCurrentZoneId = savedZoneDefs.ToDictionary(d => d.Id, d => d.Id);

        // Restore jingles first
        if (workspace.Jingles.Count > 0)
        {
            // Jingles from the file are created on top of whatever the jingle manager already
            // holds, since nothing here deletes existing jingles first; a failing create is logged
            // and left out of the count.
            logger.LogDebug("Restoring {JingleCount} jingles", workspace.Jingles.Count);
            var restoredJingles = 0;
            foreach (var jingle in workspace.Jingles)
            {
                try
                {
                    await jingleManager.CreateAsync(jingle, cancellationToken);
                    restoredJingles++;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to restore jingle {Id}: {Name}", jingle.Id, jingle.Name);
                }
            }
            logger.LogInformation("Restored {RestoredCount} of {TotalCount} jingles",
                restoredJingles, workspace.Jingles.Count);
        }

        // Restore zone routes on existing input/loopback players (preserve them, just update routes)
        // Match input/loopback players by input device + ChannelIndex.
        var currentInputDevices = await audioEngine.GetInputDevicesAsync(cancellationToken);

        // Build mismatch lists: compare saved input device names + bus type against current state
        var inputDeviceMismatches = new List<MissingInputDeviceInfo>();
        // A saved input device counts as present when a current device has the same Name and
        // DeviceType; device Ids play no part in the match.
        foreach (var savedInputDevice in workspace.InputDevices)
        {
            var current = currentInputDevices.FirstOrDefault(d =>
                d.Name == savedInputDevice.Name && d.DeviceType == savedInputDevice.DeviceType);
            if (current is null)
            {
                logger.LogWarning(
                    "Input device {DeviceName} ({DeviceType}, Loopback={IsLoopback}) not found in current system",
                    savedInputDevice.Name, savedInputDevice.DeviceType, savedInputDevice.IsLoopback);
                // Each missing device is both logged and collected into the report that ends up in
                // _lastRestoreMismatch.
                inputDeviceMismatches.Add(new MissingInputDeviceInfo
                {
                    DeviceName = savedInputDevice.Name,
                    DeviceType = savedInputDevice.DeviceType.ToString(),
                    IsLoopback = savedInputDevice.IsLoopback
                });
            }
        }
        if (inputDeviceMismatches.Count > 0)
            logger.LogWarning("Found {MissingCount} missing input devices from workspace", inputDeviceMismatches.Count);

        // Restore favorites to output devices from workspace
        var currentDevices = await audioEngine.GetDevicesAsync(cancellationToken);
        // Favorite flags are copied from the file onto the engine's current device objects,
        // matched by Name and DeviceType; devices the file does not mention keep their current
        // flag.
        foreach (var currentDevice in currentDevices)
        {
            var workspaceDevice = workspace.Devices.FirstOrDefault(d =>
                d.Name == currentDevice.Name && d.DeviceType == currentDevice.DeviceType);
            if (workspaceDevice is not null)
                currentDevice.IsFavorite = workspaceDevice.IsFavorite;
        }

        // Restore favorites to input devices from workspace
        foreach (var currentInputDevice in currentInputDevices)
        {
            var workspaceInputDevice = workspace.InputDevices.FirstOrDefault(d =>
                d.Name == currentInputDevice.Name && d.DeviceType == currentInputDevice.DeviceType);
            if (workspaceInputDevice is not null)
                currentInputDevice.IsFavorite = workspaceInputDevice.IsFavorite;
        }

        // A fresh read of the non-user-created players, taken after the deletions and zone
        // realization above.
        var existingInputPlayers = (await playerManager.GetAllAsync(cancellationToken)).Where(p => !IsUserCreated(p)).ToList();

        var savedInputPlayers = workspace.Players.Where(p => !IsUserCreated(p)).ToList();
        if (savedInputPlayers.Count > 0)
        {
            // Maps each saved input device Id to the current device found by Name and DeviceType,
            // so a saved player's InputDeviceId, which refers to the saved Id, resolves to the
            // current device.
            var activeInputDevices = new Dictionary<Guid, InputDevice>();
            foreach (var savedInputDevice in workspace.InputDevices)
            {
                var current = currentInputDevices.FirstOrDefault(d =>
                    d.Name == savedInputDevice.Name && d.DeviceType == savedInputDevice.DeviceType);
                if (current is not null)
                    activeInputDevices[savedInputDevice.Id] = current;
            }

            var restored = 0;
            // Saved players whose InputDeviceId is unset or points to a device that is no longer
            // present are skipped without a log entry and are not counted in restored.
            foreach (var savedPlayer in savedInputPlayers)
            {
                if (savedPlayer.InputDeviceId.HasValue &&
                    activeInputDevices.TryGetValue(savedPlayer.InputDeviceId.Value, out var currentInputDevice))
                {
                    // Matches a live player that the current device lists in PlayerIds and that
                    // has the same ChannelIndex and stereo flag; for example, saved channel 2
                    // stereo matches the device's stereo player on channel 2, not its mono one.
                    var inputPlayer = existingInputPlayers.FirstOrDefault(p =>
                        p.InputDeviceId.HasValue &&
                        currentInputDevice.PlayerIds.Contains(p.Id) &&
                        p.ChannelIndex    == savedPlayer.ChannelIndex &&
                        p.IsStereoInput   == savedPlayer.IsStereoInput);

                    if (inputPlayer is null)
                    {
                        // No matching player on the current device: recreate it from the saved player
                        // under the current device. Persisted per-player settings carry over below.
                        inputPlayer = new Player
                        {
                            Id                = savedPlayer.Id,
                            Name              = savedPlayer.Name,
                            Type              = savedPlayer.Type,
                            InputDeviceId     = currentInputDevice.Id,
                            ChannelIndex      = savedPlayer.ChannelIndex,
                            IsStereoInput     = savedPlayer.IsStereoInput,
                            Volume            = savedPlayer.Volume,
                            IsMuted           = savedPlayer.IsMuted,
                            IsFavorite        = savedPlayer.IsFavorite,
                            IsPflEnabled      = savedPlayer.IsPflEnabled,
                            IsStreamUrlHidden = savedPlayer.IsStreamUrlHidden,
                            AutoDuckOthers    = savedPlayer.AutoDuckOthers,
                            DuckLevel         = savedPlayer.DuckLevel,
                            DuckFadeMs        = savedPlayer.DuckFadeMs,
                            Agc               = savedPlayer.Agc,
                            RoutedZoneIds     = [],
                            LastStopReason    = savedPlayer.LastStopReason,
                        };
                        // The recreated player keeps the saved Id and is added to the device's
                        // PlayerIds and to existingInputPlayers. A later saved player with the
                        // same device, channel and stereo flag then finds it instead of creating
                        // another.
                        await playerManager.CreateAsync(inputPlayer, cancellationToken);
                        currentInputDevice.PlayerIds.Add(inputPlayer.Id);
                        existingInputPlayers.Add(inputPlayer);
                        logger.LogDebug("Recreated input/loopback player '{Name}' ({Id}) on device '{Device}' ch {Ch}",
                            inputPlayer.Name, inputPlayer.Id, currentInputDevice.Name, savedPlayer.ChannelIndex);
                    }

                    // Restore per-player settings
                    inputPlayer.Volume            = savedPlayer.Volume;
                    inputPlayer.IsMuted           = savedPlayer.IsMuted;
                    inputPlayer.IsFavorite        = savedPlayer.IsFavorite;
                    inputPlayer.IsPflEnabled      = savedPlayer.IsPflEnabled;
                    inputPlayer.IsStreamUrlHidden = savedPlayer.IsStreamUrlHidden;
                    inputPlayer.IsStereoInput     = savedPlayer.IsStereoInput;
                    inputPlayer.AutoDuckOthers    = savedPlayer.AutoDuckOthers;
                    inputPlayer.DuckLevel         = savedPlayer.DuckLevel;
                    inputPlayer.DuckFadeMs        = savedPlayer.DuckFadeMs;
                    inputPlayer.Agc               = savedPlayer.Agc;
                    // Matched and recreated players alike get the saved settings, pushed to the
                    // player manager in one update.
                    await playerManager.UpdateAsync(inputPlayer, cancellationToken);

                    // Restore zone routes for input/loopback player
                    var newZoneIds = new HashSet<Guid>();
                    foreach (var oldZoneId in savedPlayer.RoutedZoneIds)
                    {
                        // The lookup maps each saved zone Id to itself, so a route survives only
                        // if its zone Id appears among the file's zone definitions; any other Id
                        // is dropped.
                        if (savedToCurrentZoneId.TryGetValue(oldZoneId, out var newZoneId))
                            newZoneIds.Add(newZoneId);
                    }

                    // Clear any existing routes, then attach the correct ones.
                    // Without this, switching workspaces leaves the player routed to zones from BOTH workspaces.
                    if (inputPlayer.RoutedZoneIds.Count > 0)
                        await matrixRouter.ClearPlayerRoutesAsync(inputPlayer.Id, cancellationToken);
                    // A recreated player has RoutedZoneIds empty, so it never reaches the clear
                    // above. A player whose saved routes all fail to map is cleared and then left
                    // with no routes.
                    if (newZoneIds.Count > 0)
                    {
                        await playerManager.AttachToZonesAsync(inputPlayer.Id, newZoneIds, cancellationToken);
                        logger.LogDebug("Restored {ZoneCount} zone routes for input player '{Name}' ({Id})",
                            newZoneIds.Count, inputPlayer.Name, inputPlayer.Id);
                    }

                    // Playback resumes only when licensed, when the file says Playing and when the
                    // player is not already playing, so an input still running across the switch
                    // is not started twice. A start failure is logged and the player still counts
                    // as restored.
                    if (playerManager.IsPlaybackLicensed && savedPlayer.State == PlaybackState.Playing && inputPlayer.State != PlaybackState.Playing)
                    {
                        try
                        {
                            await playerManager.PlayAsync(inputPlayer.Id, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "Failed to restore playing state for input player '{Name}' ({Id})", inputPlayer.Name, inputPlayer.Id);
                        }
                    }

                    restored++;
                    logger.LogDebug("Restored settings for input player '{Name}' ({Id}): Volume={Volume}, Muted={Muted}, Favorite={Favorite}, Routes={Routes}",
                        inputPlayer.Name, inputPlayer.Id, savedPlayer.Volume, savedPlayer.IsMuted, savedPlayer.IsFavorite, newZoneIds.Count);
                }
            }

            logger.LogInformation("Restored settings for {RestoredCount} of {TotalCount} input/loopback players",
                restored, savedInputPlayers.Count);
        }

        // Then restore playlist-created players
        var savedPlaylistPlayers = workspace.Players.Where(IsUserCreated).ToList();
        logger.LogDebug("Recreating {PlayerCount} user-created players (skipping {InputCount} input/loopback players from workspace)",
            savedPlaylistPlayers.Count, workspace.Players.Count - savedPlaylistPlayers.Count);

        var restoredPlayers = 0;
        // One entry is added per unmapped route, so a player referencing two vanished zones adds
        // two; the list becomes MissingZones in the mismatch report.
        var missingZones = new List<MissingZoneInfo>();

        foreach (var player in savedPlaylistPlayers)
        {
            // The whole per-player restore runs in one try, so a failure from RestoreAsync onward
            // skips the rest of that player, leaves restoredPlayers unchanged and moves on to the
            // next.
            try
            {
                logger.LogDebug("Restoring playlist player {Name} (State={State}, PlaylistId={PlaylistId}, Routes={RouteCount})",
                    player.Name, player.State, player.PlaylistId, player.RoutedZoneIds.Count);

                // Map old zone IDs to new zone IDs using the pre-built dictionary (O(1) lookup per zone ID).
                var newZoneIds = new HashSet<Guid>();
                var unmappedCount = 0;
                foreach (var oldZoneId in player.RoutedZoneIds)
                {
                    if (savedToCurrentZoneId.TryGetValue(oldZoneId, out var newZoneId))
                    {
                        newZoneIds.Add(newZoneId);
                        logger.LogDebug("Remapped zone {OldId} -> {NewId} for player {Name}",
                            oldZoneId, newZoneId, player.Name);
                    }
                    else
                    {
                        unmappedCount++;
                        logger.LogWarning("Player {Name} references unmapped zone {ZoneId} - zone not available",
                            player.Name, oldZoneId);

                        // Collect missing zone info for dialog - need to find the zone definition to get details
                        var zoneDef = savedZoneDefs.FirstOrDefault(d => d.Id == oldZoneId);
                        // ZoneName falls back to the Id text and DeviceName to a fixed label when
                        // no saved definition with that Id is found.
                        missingZones.Add(new MissingZoneInfo
                        {
                            ZoneName = zoneDef?.Name ?? oldZoneId.ToString(),
                            DeviceName = zoneDef?.DeviceKey ?? "Unknown Device",
                            PlayerName = player.Name
                        });
                    }
                }
                if (unmappedCount > 0)
                {
                    logger.LogWarning("Player {Name} has {MissingCount} missing zone routes (total routes: {Total})",
                        player.Name, unmappedCount, player.RoutedZoneIds.Count);
                }

                // Restore ONLY persistent operator intent; CopyForRestore builds a fresh instance
                // that omits all runtime fields. Bus routing is derived from AttachToZonesAsync.
                // SeekAsync / PlayAsync below re-drive position and playback state.
                var restoreSnapshot = CopyForRestore(player);
                // Recreates the player from the stripped snapshot; every later step reads player,
                // the saved object, for state, position and zones, because the snapshot carries
                // none of them.
                await playerManager.RestoreAsync(restoreSnapshot, cancellationToken);
                logger.LogDebug("Created player {Name}", player.Name);

                // Capture/AirPlay players have no playlist path: attach them to their remapped zones
                // and resume playback if they were playing when saved.
                if (player.Type is SourceType.ProcessLoopback or SourceType.AirPlay)
                {
                    // Capture and AirPlay players are attached and started inline, with the
                    // restore's cancellation token; a failing PlayAsync is logged and the player
                    // still counts as restored.
                    if (newZoneIds.Count > 0)
                        await playerManager.AttachToZonesAsync(player.Id, newZoneIds, cancellationToken);

                    // PlayAsync leaves the player in an Attaching state until its target appears.
                    if (playerManager.IsPlaybackLicensed && player.State == PlaybackState.Playing)
                    {
                        try
                        {
                            await playerManager.PlayAsync(player.Id, cancellationToken);
                            logger.LogInformation("Restored capture/AirPlay player '{Name}' ({Id}) (target={Exe})",
                                player.Name, player.Id, player.ProcessName);
                        }
                        catch (Exception ex)
                        { logger.LogWarning(ex, "Failed to re-attach capture/AirPlay player {Name} — will enter Attaching state when target appears", player.Name); }
                    }

                    restoredPlayers++;
                }
                // ── SoundMachine sub-source restore ──────────────────────────────────────
                // Attach zones and start playback on a background task so the restore isn't blocked.
                // On failure: player stays stopped; user can tap the transport Play button.
                else if (player.Type == SourceType.SoundMachine)
                {
                    // The same HashSet is captured by the background task; nothing later in this
                    // iteration modifies it.
                    var smZoneIds = newZoneIds;

                    // Capture snapshot values before fire-and-forget
                    var smPlayerId   = player.Id;
                    var smPlayerName = player.Name;
                    // True only when the file had routes but none of them mapped. Example: 2 saved
                    // routes with 0 mapped gives true, so a playing player is not started. A
                    // player saved with no routes at all can still start.
                    var smHasNoValidRoutes = player.RoutedZoneIds.Count > 0 && smZoneIds.Count == 0;
                    // Buffering counts as playing here, while the other restore paths check only
                    // Playing, plus Paused for playlist players.
                    var smWasPlaying = playerManager.IsPlaybackLicensed &&
                                       (player.State == PlaybackState.Playing ||
                                        player.State == PlaybackState.Buffering);
                    var smStart      = smWasPlaying && !smHasNoValidRoutes;

                    if (smWasPlaying && smHasNoValidRoutes)
                        logger.LogWarning("SoundMachine player {Name} has no valid zone routes — skipping SoundMachine start",
                            smPlayerName);

                    // Fire-and-forget on the thread pool with CancellationToken.None: the task is
                    // not awaited and ignores the restore token. RestoreAsync may therefore return
                    // and publish its event before zones are attached or playback starts. Attach
                    // and play have separate catches, so playback is still tried after a failed
                    // attach.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (smZoneIds.Count > 0)
                                await playerManager.AttachToZonesAsync(smPlayerId, smZoneIds, CancellationToken.None);
                        }
                        catch (Exception ex)
                        { logger.LogWarning(ex, "Failed to attach zones for SoundMachine player {Name}", smPlayerName); }

                        try
                        {
                            if (smStart)
                                await playerManager.PlayAsync(smPlayerId, CancellationToken.None);

                            logger.LogInformation("Restored SoundMachine player '{Name}' ({Id}) (playing={Playing})",
                                smPlayerName, smPlayerId, smStart);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex,
                                "SoundMachine player {Name} could not start on restore — it stays configured and stopped",
                                smPlayerName);
                        }
                    });

                    // Counted as restored as soon as the task is queued, whatever its outcome.
                    restoredPlayers++;
                }
                // ── Playlist track path ───────────────────────────────────────────────────
                else
                {
                    // Step 1: Assign the playlist
                    if (player.PlaylistId.HasValue)
                    {
                        // The playlist is assigned before the zone check, so a player with no
                        // usable zones keeps its playlist even though nothing is loaded or played
                        // for it.
                        await playerManager.SetPlaylistAsync(player.Id, player.PlaylistId.Value, cancellationToken);
                        logger.LogDebug("Set playlist for player {Name}", player.Name);
                    }

                    // Skip player if no valid zones (all zones were deleted or unmapped)
                    // This prevents "Output not found" errors on startup
                    if (newZoneIds.Count == 0)
                    {
                        // continue moves on to the next saved player after counting this one,
                        // skipping the shared increment at the end of the branch.
                        logger.LogWarning("Player {Name} has no valid zone routes — skipping stream load and playback",
                            player.Name);
                        restoredPlayers++;
                        continue;
                    }

                    // Determine the saved track so streams can be loaded in the background.
                    bool isSavedTrackStream = false;
                    // -1 means no usable saved track. It stays -1 when there is no playlist, when
                    // the playlist is not found, or when CurrentIndex lies outside
                    // 0..Tracks.Count-1, for example index 3 in a 3-track playlist.
                    int savedTrackIndex = -1;
                    if (player.PlaylistId.HasValue)
                    {
                        Playlist? savedPlaylist;
                        // Embedded 1.0 workspaces take the current index from the file's copy of
                        // the playlist; others read the playlist from the database, so they use
                        // whatever CurrentIndex the database holds at restore time.
                        if (!usesPlaylistDatabase)
                        {
                            savedPlaylist = workspace.Playlists.FirstOrDefault(p => p.Id == player.PlaylistId);
                        }
                        else
                        {
                            savedPlaylist = await playlistManager.GetByIdAsync(player.PlaylistId.Value, cancellationToken);
                        }
                        if (savedPlaylist is not null && savedPlaylist.CurrentIndex >= 0 && savedPlaylist.CurrentIndex < savedPlaylist.Tracks.Count)
                        {
                            savedTrackIndex = savedPlaylist.CurrentIndex;
                            var savedTrack = savedPlaylist.Tracks[savedTrackIndex];
                            isSavedTrackStream = savedTrack.IsStream ||
                                savedTrack.Path.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase);
                        }
                    }

                    if (isSavedTrackStream && savedTrackIndex >= 0)
                    {
                        // STREAM PLAYER — load, attach and restore position/state on a background task
                        // so the restore isn't blocked by the stream connection.
                        var capturedPlayerId    = player.Id;
                        var capturedPlayerName  = player.Name;
                        var capturedTrackIndex  = savedTrackIndex;
                        var capturedZoneIds     = newZoneIds;
                        var capturedState       = player.State;
                        var capturedPosition    = player.Position;

                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                logger.LogInformation("Background stream load starting for player '{Name}' ({Id})",
                                    capturedPlayerName, capturedPlayerId);

                                await playerManager.GotoTrackAsync(capturedPlayerId, capturedTrackIndex, startPlayback: false, CancellationToken.None);
                                logger.LogDebug("Background stream loaded for player {Name}", capturedPlayerName);

                                await playerManager.AttachToZonesAsync(capturedPlayerId, capturedZoneIds, CancellationToken.None);

                                // Seek is tried only for a positive saved position; a failure is
                                // logged at debug level and does not stop the play/pause step.
                                if (capturedPosition.TotalSeconds > 0)
                                {
                                    try { await playerManager.SeekAsync(capturedPlayerId, capturedPosition, CancellationToken.None); }
                                    catch (Exception ex) { logger.LogDebug(ex, "Could not seek stream player {Name} (live stream)", capturedPlayerName); }
                                }

                                if (playerManager.IsPlaybackLicensed && capturedState == PlaybackState.Playing)
                                {
                                    await playerManager.PlayAsync(capturedPlayerId, CancellationToken.None);
                                    logger.LogInformation("Background: restored playing state for player '{Name}' ({Id})", capturedPlayerName, capturedPlayerId);
                                }
                                else if (playerManager.IsPlaybackLicensed && capturedState == PlaybackState.Paused)
                                {
                                    // Paused is rebuilt as play followed by pause, so the player
                                    // ends in the paused state rather than stopped.
                                    await playerManager.PlayAsync(capturedPlayerId, CancellationToken.None);
                                    await playerManager.PauseAsync(capturedPlayerId, CancellationToken.None);
                                    logger.LogInformation("Background: restored paused state for player '{Name}' ({Id})", capturedPlayerName, capturedPlayerId);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure in load, attach or play ends the task with a
                                // warning, and the player keeps whatever state it had reached.
                                logger.LogWarning(ex, "Background stream load failed for player {Name} — player remains stopped", capturedPlayerName);
                            }
                        });
                    }
                    else
                    {
                        // FILE PLAYER — blocking restore

                        // Step 2: Load the saved track
                        if (player.PlaylistId.HasValue && savedTrackIndex >= 0)
                        {
                            // Loaded without starting playback, so the play/pause step below
                            // decides whether it runs.
                            await playerManager.GotoTrackAsync(player.Id, savedTrackIndex, startPlayback: false, cancellationToken);
                            logger.LogDebug("Loaded track {Index} for player {Name}", savedTrackIndex, player.Name);
                        }

                        // Step 3: Attach to zones AFTER track is loaded
                        await playerManager.AttachToZonesAsync(player.Id, newZoneIds, cancellationToken);
                        // Attach still happens when no saved track could be found, so such a
                        // player ends up routed with nothing loaded by this method.
                        logger.LogDebug("Attached player {Name} to {ZoneCount} zones", player.Name, newZoneIds.Count);

                        // Step 4: Restore playback position
                        // This is per-PLAYER position: each player restores its OWN saved position.
                        if (player.Position.TotalSeconds > 0)
                        {
                            try
                            {
                                // Position is the player's own saved value, e.g. 95.5 s; a player
                                // saved at zero never calls Seek.
                                await playerManager.SeekAsync(player.Id, player.Position, cancellationToken);
                                logger.LogDebug("Restored playback position {Position:F2}s for player '{Name}' ({Id})",
                                    player.Position.TotalSeconds, player.Name, player.Id);
                            }
                            catch (Exception ex)
                            {
                                // Position might be invalid or there's no audio loaded yet - that's ok
                                logger.LogDebug(ex, "Could not seek player '{Name}' ({Id}) during restore (no audio loaded or stream not seekable)",
                                    player.Name, player.Id);
                            }
                        }

                        // Step 5: Restore playback state per player (playing, paused, or stopped)
                        if (playerManager.IsPlaybackLicensed && player.State == PlaybackState.Playing)
                        {
                            // Unlike the seek, a failing PlayAsync or PauseAsync is not caught
                            // here. It reaches the per-player catch, so the player is not counted
                            // even though it was created.
                            await playerManager.PlayAsync(player.Id, cancellationToken);
                            logger.LogInformation("Restored playing state for player '{Name}' ({Id})", player.Name, player.Id);
                        }
                        else if (playerManager.IsPlaybackLicensed && player.State == PlaybackState.Paused)
                        {
                            // Start playback then pause at the restored position
                            await playerManager.PlayAsync(player.Id, cancellationToken);
                            await playerManager.PauseAsync(player.Id, cancellationToken);
                            logger.LogInformation("Restored paused state for player '{Name}' ({Id})", player.Name, player.Id);
                        }
                        // State = Stopped: player is already in stopped state after Restore(), no action needed
                    }

                    // Reached by both file and stream players; stream players are counted before
                    // their background load has finished.
                    restoredPlayers++;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to restore player '{Name}' ({Id})", player.Name, player.Id);
            }
        }

        logger.LogInformation("Restored {RestoredCount} of {TotalCount} playlist players", restoredPlayers, savedPlaylistPlayers.Count);

        // Clean up stale assignment references (zone/player IDs that no longer exist)
        if (workspace.Assignments.Count > 0)
        {
            // Player Ids are read after all the restores above, so players created by RestoreAsync
            // count as valid even while their background stream or SoundMachine work is still
            // running.
            var validPlayerIds = (await playerManager.GetAllAsync(cancellationToken)).Select(p => p.Id).ToHashSet();

            var staleCount = 0;
            // Assignments are edited in place on the loaded workspace, which becomes
            // _currentWorkspace below, so later saves write the cleaned lists. Example: zones [A,
            // X] with X missing from the saved definitions and players [P, Q] with Q gone give
            // [A], [P] and a staleCount of 2.
            foreach (var assignment in workspace.Assignments)
            {
                var remappedZoneIds = new List<Guid>();
                foreach (var oldZoneId in assignment.AssignedZoneIds)
                {
                    if (savedToCurrentZoneId.TryGetValue(oldZoneId, out var newZoneId))
                        remappedZoneIds.Add(newZoneId);
                    else
                        staleCount++;
                }
                assignment.AssignedZoneIds = remappedZoneIds;

                var beforePlayerCleanup = assignment.AssignedPlayerIds.Count;
                assignment.AssignedPlayerIds = assignment.AssignedPlayerIds.Where(validPlayerIds.Contains).ToList();
                staleCount += beforePlayerCleanup - assignment.AssignedPlayerIds.Count;
            }

            if (staleCount > 0)
                logger.LogInformation("Cleaned up {StaleCount} stale assignment references", staleCount);
        }

        // Restore scheduled tasks after players (tasks may reference players).
        if (_scheduler is not null && workspace.Tasks.Count > 0)
        {
            try
            {
                // A failure while loading tasks is logged and the restore continues.
                await _scheduler.LoadTasksAsync(workspace.Tasks);
                logger.LogInformation("Restored {TaskCount} scheduled tasks", workspace.Tasks.Count);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to restore scheduler tasks");
            }
        }
        else if (_scheduler is not null)
        {
            // A workspace with no tasks still resets the scheduler to an empty list, so the
            // previous workspace's tasks do not carry over. This call is not wrapped, so a failure
            // here ends the restore before the state update below.
            await _scheduler.LoadTasksAsync([]);
        }

        // Update state and capture mismatch info
        lock (_lock)
        {
            // The loaded object itself becomes the live workspace, so its Name, its FilePath from
            // LoadAsync, its Assignments and its UiState are what the setters and saves now work
            // on.
            _currentWorkspace = workspace;

            // Stash mismatch info for the calling UI to pick up after restore
            var hasMismatch = missingZones.Count > 0 || inputDeviceMismatches.Count > 0;
            // Null when nothing was missing, so ConsumeRestoreMismatchAsync then returns null.
            _lastRestoreMismatch = hasMismatch ? new RestoreMismatchInfo
            {
                MissingZones       = missingZones,
                MissingInputDevices = inputDeviceMismatches
            } : null;

            // Update LastWorkspacePath in appSettings directly so SaveAppSettingsPublic() persists it
            var newDirectory = string.IsNullOrEmpty(workspace.FilePath) 
                ? null 
                : Path.GetDirectoryName(workspace.FilePath);
            // A workspace without a FilePath, such as one not read through LoadAsync, sets both
            // the last path and the last directory to null.
            appSettings.LastWorkspacePath = workspace.FilePath;
            appSettings.LastUsedDirectory = newDirectory;
        }

        // Save user settings to user-settings.json
        SaveAppSettingsPublic();

        logger.LogInformation("Workspace restored: {Name} ({PlayerCount} players, {PlaylistCount} playlists)",
            workspace.Name, workspace.Players.Count, workspace.PlaylistIds?.Count ?? workspace.Playlists.Count);
        logger.LogInformation("Updated LastWorkspacePath to: {Path}", workspace.FilePath);

        // Published last, after settings are written, with IsDirty false and the LastSaved value
        // that came from the file.
        await eventPublisher.PublishAsync(new WorkspaceChangedEvent
        {
            Name      = workspace.Name,
            FilePath  = workspace.FilePath,
            IsDirty   = false,
            LastSaved = workspace.LastSaved
        }, cancellationToken);
    }

    /// <summary>
    /// Compares two semantic version strings; returns true if <paramref name="version"/> is older than <paramref name="other"/>.
    /// Non-numeric or absent segments are treated as 0.
    /// </summary>
    private static bool IsOlderThan(string version, string other)
    {
        // Example: "2.0" against "2.1" gives (2,0) and (2,1); the majors are equal and 0 < 1, so
        // it is older. "10.0" against "2.1" compares 10 with 2 numerically and is newer, and equal
        // versions return false.
        var v = ParseMajorMinor(version);
        var o = ParseMajorMinor(other);
        if (v.Major != o.Major) return v.Major < o.Major;
        return v.Minor < o.Minor;
    }

    /// <summary>Extracts major/minor integers from a version string like "3.17" or "4.0"; missing or non-numeric segments default to 0.</summary>
    internal static (int Major, int Minor) ParseMajorMinor(string? v)
    {
        // Null, empty or blank gives (0,0), which counts as older than any version with a positive
        // major or minor.
        if (string.IsNullOrWhiteSpace(v)) return (0, 0);
        var parts = v.Split('.');
        // Segments after the second are ignored and a non-numeric one becomes 0: "3.17.4" gives
        // (3,17), "2" gives (2,0) and "v2.1" gives (0,1).
        var major = parts.Length > 0 && int.TryParse(parts[0], out var ma) ? ma : 0;
        var minor = parts.Length > 1 && int.TryParse(parts[1], out var mi) ? mi : 0;
        return (major, minor);
    }

    /// <inheritdoc />
    public async Task NewAsync(CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Creating new workspace — cleaning up current state");

        // 1. Stop and remove ALL players
        var allPlayers = (await playerManager.GetAllAsync(cancellationToken)).ToList();
        // Unlike RestoreAsync, every player is removed here, input and loopback ones included. The
        // list is materialized first so the stop, unroute and delete passes work on the same set
        // while players are being deleted.
        foreach (var player in allPlayers)
        {
            try
            {
                await playerManager.StopAsync(player.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to stop player {Id} during new workspace", player.Id);
            }
        }
        foreach (var player in allPlayers)
        {
            try
            {
                await matrixRouter.ClearPlayerRoutesAsync(player.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to clear routes for player {Id} during new workspace", player.Id);
            }
        }
        foreach (var player in allPlayers)
        {
            try
            {
                await playerManager.DeleteAsync(player.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to delete player {Id} during new workspace", player.Id);
            }
        }

        // Remove deleted IDs from all InputDevices' PlayerIds.
        // Without this, PlayerIds accumulates stale deleted player IDs across the full session.
        var deletedPlayerIds = allPlayers.Select(p => p.Id).ToHashSet();
        // The input device objects have their PlayerIds sets edited in place; every Id from the
        // list is removed, including players whose delete failed.
        foreach (var inputDevice in await audioEngine.GetInputDevicesAsync(cancellationToken))
            inputDevice.PlayerIds.RemoveWhere(deletedPlayerIds.Contains);

        // 2. Delete ALL zones (reset to empty workspace)
        var zones = await zoneManager.GetAllAsync(cancellationToken);
        try
        {
            // All zones go in one DeleteManyAsync call, so a failure is logged once and the reset
            // carries on.
            await zoneManager.DeleteManyAsync(zones.Select(z => z.Id).ToList(), cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to delete zones during new workspace");
        }

        // 3. Stop all jingles
        var jingles = await jingleManager.GetAllAsync(cancellationToken);
        // Jingles are only stopped, not deleted; a stop that throws is logged at debug level and
        // the loop continues.
        foreach (var jingle in jingles)
        {
            try { await jingleManager.StopAsync(jingle.Id, cancellationToken); }
            catch (Exception ex) { logger.LogDebug(ex, "Jingle {Id} was not playing during new workspace cleanup", jingle.Id); }
        }

        // 4. Clear scheduled tasks
        if (_scheduler is not null)
        {
            // An empty list clears the scheduler's tasks.
            await _scheduler.LoadTasksAsync([]);
        }

        // 5. Reset in-memory workspace state
        lock (_lock)
        {
            // The fresh workspace is clean and has no path, so auto-save writes it to
            // DefaultWorkspacePath only after something marks it dirty.
            _currentWorkspace = new Workspace
            {
                Name     = "Untitled",
                FilePath = null,
                IsDirty  = false
            };
            _lastRestoreMismatch = null;
        }

        logger.LogInformation("New workspace created — {PlayerCount} players removed, {ZoneCount} zones reset",
            allPlayers.Count, zones.Count);

        // LastSaved is the default DateTime because this workspace has not been saved.
        await eventPublisher.PublishAsync(new WorkspaceChangedEvent
        {
            Name      = "Untitled",
            FilePath  = null,
            IsDirty   = false,
            LastSaved = default
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task SetNameAsync(string name, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // The name is marked dirty here, but the next SaveAsync overwrites it with the file
            // name, so a name set here lasts only until that save.
            _currentWorkspace.Name = name;
            _currentWorkspace.IsDirty = true;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetWindowStateAsync(WindowState windowState, CancellationToken cancellationToken = default)
    {
        // This and the setters below share one pattern: change the live workspace under the lock,
        // set IsDirty, and return a completed task without doing any I/O.
        lock (_lock)
        {
            _currentWorkspace.WindowState = windowState;
            _currentWorkspace.IsDirty = true;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetLayoutStateAsync(string layoutState, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Null or empty text clears the layout. Any other text must be valid JSON, or
            // JsonDocument.Parse throws out of the lock and IsDirty is left unchanged.
            if (string.IsNullOrEmpty(layoutState))
            {
                _currentWorkspace.LayoutState = null;
            }
            else
            {
                using var document = JsonDocument.Parse(layoutState);
                // Clone copies the root element out of the document, which is disposed at the end
                // of this block; the uncloned RootElement would be unusable after that.
                _currentWorkspace.LayoutState = document.RootElement.Clone();
            }
            _currentWorkspace.IsDirty = true;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetUiStateAsync(UiState uiState, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // A null argument wipes the whole UI state, while a non-null one is merged into it
            // field by field.
            if (uiState is null)
            {
                _currentWorkspace.UiState = null;
            }
            else
            {
                // Creates the stored state on first use so the merge has an object to write into.
                var current = _currentWorkspace.UiState ?? (_currentWorkspace.UiState = new UiState());
                // Only non-null incoming fields overwrite, so an update carrying just ZoneFilter
                // keeps every other stored field; a single field cannot be reset to null this way.
                current.ActiveActivityView        = uiState.ActiveActivityView        ?? current.ActiveActivityView;
                current.SelectedZoneId            = uiState.SelectedZoneId            ?? current.SelectedZoneId;
                current.DeviceSidePanelView       = uiState.DeviceSidePanelView       ?? current.DeviceSidePanelView;
                current.SelectedDeviceId          = uiState.SelectedDeviceId          ?? current.SelectedDeviceId;
                current.PlayerTypeFilter          = uiState.PlayerTypeFilter          ?? current.PlayerTypeFilter;
                current.ZoneFilter                = uiState.ZoneFilter                ?? current.ZoneFilter;
                current.DeviceTypeFilter          = uiState.DeviceTypeFilter          ?? current.DeviceTypeFilter;
                current.MatrixPlayerTypeFilter    = uiState.MatrixPlayerTypeFilter    ?? current.MatrixPlayerTypeFilter;
                current.MatrixZoneFilter          = uiState.MatrixZoneFilter          ?? current.MatrixZoneFilter;
                current.StreamHistory             = uiState.StreamHistory             ?? current.StreamHistory;
                current.PlayersDisplayOrder       = uiState.PlayersDisplayOrder       ?? current.PlayersDisplayOrder;
                current.ZonesDisplayOrder         = uiState.ZonesDisplayOrder         ?? current.ZonesDisplayOrder;
                current.PlayerSortMode            = uiState.PlayerSortMode            ?? current.PlayerSortMode;
                current.ZoneSortMode              = uiState.ZoneSortMode              ?? current.ZoneSortMode;
                current.DevicesDisplayOrder       = uiState.DevicesDisplayOrder       ?? current.DevicesDisplayOrder;
                current.InputDevicesDisplayOrder  = uiState.InputDevicesDisplayOrder  ?? current.InputDevicesDisplayOrder;
                current.DeviceSortMode            = uiState.DeviceSortMode            ?? current.DeviceSortMode;
                current.EqSectionCollapsed        = uiState.EqSectionCollapsed        ?? current.EqSectionCollapsed;
                current.CompressorSectionCollapsed = uiState.CompressorSectionCollapsed ?? current.CompressorSectionCollapsed;
                current.PlayerDetailTabs          = uiState.PlayerDetailTabs          ?? current.PlayerDetailTabs;
            }
            _currentWorkspace.IsDirty = true;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetAssignmentsAsync(List<WorkspaceAssignment> assignments, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Stores the caller's list itself, not a copy, so later edits to that list change the
            // live workspace without marking it dirty again.
            _currentWorkspace.Assignments = assignments;
            _currentWorkspace.IsDirty = true;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task MarkDirtyAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _currentWorkspace.IsDirty = true;
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<WorkspaceInfo> GetInfoAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // The info is built under the lock so its fields are read together. LayoutState goes
            // back out as raw JSON text, or null when no layout is set, while UiState is the live
            // object.
            return Task.FromResult(new WorkspaceInfo
            {
                Name        = _currentWorkspace.Name,
                FilePath    = _currentWorkspace.FilePath,
                IsDirty     = _currentWorkspace.IsDirty,
                LastSaved   = _currentWorkspace.LastSaved,
                WindowState = _currentWorkspace.WindowState,
                LayoutState = _currentWorkspace.LayoutState?.GetRawText(),
                UiState     = _currentWorkspace.UiState
            });
        }
    }

    /// <inheritdoc />
    public Task<RestoreMismatchInfo?> ConsumeRestoreMismatchAsync(CancellationToken cancellationToken = default)
    {
        // Read and clear happen under one lock, so a report goes to at most one caller; later
        // calls return null until another restore finds mismatches.
        lock (_lock)
        {
            var info = _lastRestoreMismatch;
            _lastRestoreMismatch = null;
            return Task.FromResult(info);
        }
    }

    /// <inheritdoc />
    public void StartAutoSave(int intervalMinutes)
    {
        // Zero or negative means disabled: the method returns before StopAutoSave, so a timer that
        // is already running is left as it is.
        if (intervalMinutes <= 0)
        {
            logger.LogDebug("Auto-save disabled (interval = {Interval})", intervalMinutes);
            return;
        }

        StopAutoSave();

        // The first tick comes one interval after start and then once per interval; for example, 5
        // gives checks at 5, 10 and 15 minutes, saving only when dirty. AutoSaveCallbackAsync
        // catches all exceptions itself, so none escape the timer callback.
        _autoSaveTimer = new Timer(
            async _ => await AutoSaveCallbackAsync(),
            null,
            TimeSpan.FromMinutes(intervalMinutes),
            TimeSpan.FromMinutes(intervalMinutes));

        logger.LogInformation("Auto-save started with {Interval} minute interval", intervalMinutes);
    }

    /// <inheritdoc />
    public void StopAutoSave()
    {
        // Disposing stops further ticks; a callback that is already running finishes on its own.
        _autoSaveTimer?.Dispose();
        _autoSaveTimer = null;
    }

    private async Task AutoSaveCallbackAsync()
    {
        try
        {
            bool isDirty;
            string? currentPath;

            // The dirty flag and path are read together under the lock, and the lock is released
            // before saving because SaveAsync awaits and takes the lock itself.
            lock (_lock)
            {
                isDirty = _currentWorkspace.IsDirty;
                currentPath = _currentWorkspace.FilePath;
            }

            if (!isDirty)
            {
                logger.LogDebug("Auto-save skipped - no changes");
                return;
            }

            // A workspace with no path is saved to DefaultWorkspacePath. SaveAsync then records
            // that path and names the workspace "default", so later auto-saves keep using it.
            var pathToSave = !string.IsNullOrEmpty(currentPath)
                ? currentPath
                : DefaultWorkspacePath;

            // Runs without a cancellation token; any failure, including a write error, is logged
            // by the catch below.
            await SaveAsync(pathToSave);
            logger.LogInformation("Auto-saved workspace to {Path}", pathToSave);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Auto-save failed");
        }
    }

    /// <inheritdoc />
    public async Task<DeviceMismatchResult> CheckDeviceMismatchAsync(Workspace workspace,
        CancellationToken cancellationToken = default)
    {
        var currentDevices = await audioEngine.GetDevicesAsync(cancellationToken);
        var savedZones     = workspace.ZoneDefinitions ?? [];

        // Only consider zone definitions that at least one saved player routes through.
        // Zones that no player uses are kept as dormant config and should not trigger
        // the mismatch dialog.
        var usedZoneIds = workspace.Players.SelectMany(p => p.RoutedZoneIds).ToHashSet();

        // Zone definitions name their device by DeviceKey, which is compared with the current
        // output device Names exactly, case-sensitively.
        var currentDeviceNames = currentDevices.Select(d => d.Name).ToHashSet(StringComparer.Ordinal);

        // Detect zone definitions whose device is absent. Only report mismatches for zones that are actually needed.
        var missingDeviceKeys = new HashSet<string>(StringComparer.Ordinal);
        var missingZones      = new List<Zone>();

        // Stream zones are never reported, and neither is a zone that no saved player routes
        // through; a zone on an absent device that no player uses does not count as a mismatch.
        foreach (var d in savedZones.Where(d => d.Kind != ZoneKind.Stream && usedZoneIds.Contains(d.Id)))
        {
            if (!currentDeviceNames.Contains(d.DeviceKey))
            {
                // Each missing zone is converted with an empty Guid and false, and its device key
                // is collected once even when several zones share it.
                missingZones.Add(d.ToZone(Guid.Empty, false));
                missingDeviceKeys.Add(d.DeviceKey);
            }
        }

        // One Device per distinct missing key, built from that key with an empty Id and zero
        // values for the remaining arguments.
        var missingDevices = missingDeviceKeys
            .Select(key => new Device(Guid.Empty, key, 0, 0, 0))
            .ToList();

        // Compare input/loopback devices: name + bus type identify devices across restarts.
        var currentInputDevices = await audioEngine.GetInputDevicesAsync(cancellationToken);
        var missingInputDevices = new List<InputDevice>();

        // Input devices have no used-by-a-player filter: any saved input device absent now counts,
        // using the same Name and DeviceType match as RestoreAsync.
        foreach (var savedInputDevice in workspace.InputDevices)
        {
            if (currentInputDevices.FirstOrDefault(d =>
                    d.Name == savedInputDevice.Name &&
                    d.DeviceType == savedInputDevice.DeviceType) is null)
            {
                missingInputDevices.Add(savedInputDevice);
            }
        }

        // MissingDevices is derived from MissingZones, so HasMismatch needs only the zone and
        // input lists.
        return new DeviceMismatchResult
        {
            HasMismatch = missingZones.Count > 0 || missingInputDevices.Count > 0,
            MissingDevices = missingDevices,
            MissingZones = missingZones,
            MissingInputDevices = missingInputDevices,
        };
    }

    public void SetAppSettingsPath(string path)
    {
    }

    /// <summary>
    /// Public method to manually trigger settings save.
    /// </summary>
    public void SaveAppSettingsPublic()
    {
        try
        {
            // The settings file lives in the same application-data folder as the default
            // workspace, and that folder is created on first use.
            var directory = Path.GetDirectoryName(UserSettingsPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            logger.LogInformation("Saving user settings to: {Path}", UserSettingsPath);

            // appSettings is wrapped and serialized through its own source-generated context; the
            // file is written synchronously, so SaveAsync and RestoreAsync wait for it.
            var wrapper = new UserSettingsWrapper(appSettings);
            var json = JsonSerializer.Serialize(wrapper, UserSettingsJsonContext.Default.UserSettingsWrapper);
            File.WriteAllText(UserSettingsPath, json);

            logger.LogInformation("Successfully saved user settings to {Path}", UserSettingsPath);
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, so callers carry on as if the write had succeeded.
            logger.LogError(ex, "Failed to save user settings to {Path}", UserSettingsPath);
        }
    }
}
