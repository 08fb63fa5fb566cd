/*
 * Runs the first-run wizard step and the "create demo workspace" action: either leaves the
 * workspace empty or builds a demo of zones and muted radio players, then marks first run
 * completed and saves. The demo path asks the audio engine for devices and the zone manager for
 * how many zone slots remain. It lets DemoWorkspaceLayout plan the zones, creates them, and hands
 * the assigned ones to up to three players built from a fixed station table. Each player gets its
 * own one-track playlist. Settings must be flagged before PersistAsync runs so the saved settings
 * carry the completed flag.
 */
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Utils;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Api.Services;

/// <summary>
/// First-run wizard backend. Mode "demo" creates a mono zone for every output
/// device that is present right now (within the licence zone limit), then up to
/// three muted demo players:
///   1. SomaFM Groove Salad — "Music"
///   2. BBC World Service — "Talk"
///   3. SomaFM Drone Zone — "All other zones"
/// Any other mode creates nothing. In both cases the wizard is marked as
/// completed and the settings and workspace are saved.
/// </summary>
public sealed class FirstRunService
{
    private readonly IAudioEngine audioEngine;
    private readonly IZoneManager zoneManager;
    private readonly IPlayerManager playerManager;
    private readonly IPlaylistManager playlistManager;
    private readonly IWorkspaceManager workspaceManager;
    /// <summary>
    /// Shared settings object: this class writes FirstRunCompleted on it and reads VolumeScale when
    /// converting a demo player's decibel gain.
    /// </summary>
    private readonly AppSettings settings;
    private readonly ILogger<FirstRunService> logger;

    public FirstRunService(
        IAudioEngine audioEngine,
        IZoneManager zoneManager,
        IPlayerManager playerManager,
        IPlaylistManager playlistManager,
        IWorkspaceManager workspaceManager,
        AppSettings settings,
        ILogger<FirstRunService> logger)
    {
        this.audioEngine = audioEngine;
        this.zoneManager = zoneManager;
        this.playerManager = playerManager;
        this.playlistManager = playlistManager;
        this.workspaceManager = workspaceManager;
        this.settings = settings;
        this.logger = logger;
    }

    public async Task<DemoWorkspaceResult> RunAsync(
        string mode, CancellationToken cancellationToken = default)
    {
        DemoWorkspaceResult result;
        // Case-insensitive, so "Demo" or "DEMO" also build the demo; a null or any other mode
        // takes the empty-workspace branch.
        if (string.Equals(mode, "demo", StringComparison.OrdinalIgnoreCase))
        {
            result = await CreateDemoAsync(cancellationToken);
        }
        else
        {
            logger.LogInformation("First-run: starting with an empty workspace (no zones/players created)");
            result = new DemoWorkspaceResult();
        }

        // Set on both branches before saving, so the wizard is recorded as done even when nothing
        // was created.
        settings.FirstRunCompleted = true;
        await PersistAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Clears the current workspace and replaces it with the demo workspace.
    /// </summary>
    public async Task<DemoWorkspaceResult> CreateDemoFreshAsync(CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Create demo workspace: clearing current workspace first...");
        // Clearing first means CreateDemoAsync counts existing zone definitions against an empty
        // workspace, so the limit check sees the full number of licence slots.
        await workspaceManager.NewAsync(cancellationToken);
        var result = await CreateDemoAsync(cancellationToken);
        settings.FirstRunCompleted = true;
        await PersistAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Persists settings/AppData after the demo zones/players are created.
    /// </summary>
    public Task PersistSettingsAsync(CancellationToken cancellationToken = default)
        => PersistAsync(cancellationToken);

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        // Saving only happens when the workspace manager is the concrete WorkspaceManager; with
        // any other implementation this method writes nothing.
        if (workspaceManager is OBMENIA.Audio.Managers.WorkspaceManager wm)
        {
            wm.SaveAppSettingsPublic();
            await wm.SaveAsync(wm.DefaultWorkspacePath, cancellationToken);
        }
    }

    private async Task<DemoWorkspaceResult> CreateDemoAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("First-run demo: creating mono zones for present devices and demo players...");
        var warnings = new List<string>();
        var devices = await audioEngine.GetDevicesAsync(cancellationToken);

        var existing = await zoneManager.GetDefinitionsAsync(cancellationToken);
        // A MaxZones of 0 is treated as unlimited. Otherwise the free slots are MaxZones minus the
        // existing definitions, floored at 0; for example MaxZones 4 with 1 existing definition
        // leaves 3.
        var remainingSlots = zoneManager.MaxZones == 0
            ? int.MaxValue : Math.Max(0, zoneManager.MaxZones - existing.Count);

        // The plan supplies the zone definitions to create and SkippedByLimit, the count it could
        // not fit into remainingSlots.
        var plan = DemoWorkspaceLayout.Plan(devices, remainingSlots);

        List<Zone> zones;
        if (plan.Zones.Count > 0)
        {
            var allCreated = await zoneManager.CreateManyAsync(plan.Zones, cancellationToken);
            // Only zones that report IsAssigned are kept for players; the others are still created
            // but receive no demo player.
            zones = allCreated.Where(z => z.IsAssigned).ToList();
        }
        else
        {
            zones = new List<Zone>();
        }

        if (plan.SkippedByLimit > 0)
        {
            logger.LogWarning(
                "First-run demo: {Skipped} zones not created (licence zone limit)",
                plan.SkippedByLimit);
        }

        // With no usable zone the method returns early with zero players; the warning text depends
        // on whether the limit skipped any zones or there were simply none to create.
        if (zones.Count == 0)
        {
            logger.LogWarning("First-run demo: no output zones available; no demo players created");
            warnings.Add(plan.SkippedByLimit > 0
                ? "The licence zone limit is reached; the demo created no zones or players."
                : "No output devices found; the demo created no zones or players.");
            return new DemoWorkspaceResult
            {
                ZonesSkippedByLimit = plan.SkippedByLimit,
                Warnings = warnings
            };
        }

        // Assign to three players: player 1 = zone 1, player 2 = zone 2 (if
        // present), player 3 = all remaining zones (if present).
        var assignments = new List<(int StationIndex, List<Guid> ZoneIds)>
        {
            (0, new List<Guid> { zones[0].Id })
        };
        // For example 5 zones give three assignments: station 0 gets zone 1, station 1 gets zone
        // 2, and station 2 gets zones 3, 4 and 5. One zone gives a single player.
        if (zones.Count >= 2)
            assignments.Add((1, new List<Guid> { zones[1].Id }));
        if (zones.Count >= 3)
            assignments.Add((2, zones.Skip(2).Select(z => z.Id).ToList()));

        var created = new List<string>();
        var started = 0;

        // The StationIndex values 0 to 2 index DemoStations, so the table order decides which
        // station and gain each assignment gets.
        foreach (var (stationIndex, zoneIds) in assignments)
        {
            var (playerName, stationName, url, gainDb) = DemoStations[stationIndex];

            // Each player is wrapped separately, so one failing player adds a warning and the loop
            // still sets up the rest.
            try
            {
                var player = await CreateDemoPlayerAsync(
                    playerName, stationName, url, gainDb, zoneIds, cancellationToken);
                // The name is recorded before PlayAsync, so a player that was created but failed
                // to start is counted in PlayersCreated but not in PlayersStarted.
                created.Add(playerName);

                await playerManager.PlayAsync(player.Id, cancellationToken);
                started++;
                logger.LogInformation(
                    "First-run demo: player '{Player}' → {Count} zone(s), playing muted ({Station})",
                    playerName, zoneIds.Count, stationName);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex,
                    "First-run demo: player '{Player}' could not be set up or started", playerName);
                warnings.Add(playerName + ": " + ex.Message);
            }
        }

        // PlayersMuted is true whenever at least one player started, because every demo player is
        // created with IsMuted set.
        return new DemoWorkspaceResult
        {
            ZonesCreated = zones.Count,
            ZonesSkippedByLimit = plan.SkippedByLimit,
            PlayersCreated = created,
            PlayersStarted = started,
            PlayersMuted = started > 0,
            Warnings = warnings
        };
    }

    // Demo stations: Music, Talk and something for all the rest. The third
    // player runs at -6 dB; all demo players start muted.
    private static readonly (string PlayerName, string StationName, string Url, float GainDb)[] DemoStations =
    {
        ("1 · Music", "SomaFM Groove Salad", "http://ice1.somafm.com/groovesalad-128-mp3", 0f),
        ("2 · Talk", "BBC World Service", "http://stream.live.vc.bbcmedia.co.uk/bbc_world_service", 0f),
        ("3 · All other zones", "SomaFM Drone Zone", "http://ice1.somafm.com/dronezone-128-mp3", -6f),
    };

    private async Task<Player> CreateDemoPlayerAsync(
        string playerName,
        string stationName,
        string url,
        float gainDb,
        List<Guid> zoneIds,
        CancellationToken cancellationToken)
    {
        // The playlist takes the player's name and holds exactly one track, the station stream URL
        // titled with the station name.
        var playlist = new Playlist(Guid.NewGuid(), playerName);
        // If any later step in this method throws, the playlist created here stays in place; the
        // exception goes up to the per-player catch in CreateDemoAsync.
        await playlistManager.CreateAsync(playlist, cancellationToken);
        await playlistManager.AddTracksAsync(
            playlist.Id, [new Track(Guid.NewGuid(), url, stationName)], cancellationToken);

        // A 0 dB gain maps straight to Level.Unity. Any other gain, such as the third station's -6
        // dB, goes through VolumeHelper.FromDecibels using the configured VolumeScale.
        var player = new Player(Guid.NewGuid(), playerName)
        {
            IsMuted = true,
            Volume = gainDb == 0f ? Level.Unity : new Level(VolumeHelper.FromDecibels(gainDb, settings.VolumeScale))
        };
        // The player has to exist before the playlist can be set, the zones attached and the track
        // selected, since each of those calls is keyed by player.Id.
        await playerManager.CreateAsync(player, cancellationToken);
        await playerManager.SetPlaylistAsync(player.Id, playlist.Id, cancellationToken);
        await playerManager.AttachToZonesAsync(player.Id, zoneIds, cancellationToken);
        // Selects index 0, the playlist's only track, so the later PlayAsync call in
        // CreateDemoAsync has something to play.
        await playerManager.GotoTrackAsync(player.Id, 0, false, cancellationToken);
        return player;
    }
}
