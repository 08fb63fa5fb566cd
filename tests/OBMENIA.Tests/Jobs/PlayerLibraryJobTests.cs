/*
 * Integration tests that drive the running app through its HTTP routes (Routes.CallAsync against
 * the shared ApiApp's services) and through MCP tool calls (McpTests.McpPipe), then check the
 * outcome both in the JSON replies and directly on the managers resolved from the same container.
 * Helpers build zones, playlists, players and sine WAV files inside a per-test temporary folder,
 * and they record every player and zone id they create so that Dispose can remove them from the
 * app shared by the collection. Licensed swaps the player manager's playback licence predicate for
 * one that always passes and restores Program's predicate on dispose, so unlicensed refusals still
 * hold in other tests. The second class starts two apps one after another to show that a saved
 * workspace survives a restart.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using OBMENIA.Tests.Api;
using OBMENIA.Tests.Audio;

namespace OBMENIA.Tests.Jobs;

/// <summary>
/// Players, playlists, library, workspace and presets as the running app serves them: each route is the
/// endpoint Program maps, called behind the licence gate (AuthMiddleware's caller with auth off).
/// </summary>
[Collection(nameof(ApiApp))]
public sealed class PlayerLibraryJobTests(ApiApp app) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder. Wav writes into
    /// it, the library clean-up in Dispose matches folders by this prefix, and Dispose deletes the
    /// folder itself.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obmenia-jobs-").FullName;
    /// <summary>
    /// Ids of players and zones this test left in the shared app. Dispose deletes them so that
    /// later tests in the collection don't see them. Players a test creates and deletes inline are
    /// not added.
    /// </summary>
    private readonly List<Guid> _players = [], _zones = [];

    [Fact]
    public async Task Players_of_each_source_are_created_listed_and_deleted()
    {
        // First throws if the engine reports no loopback input, so the capture player below always
        // has a real device id.
        var loopback = (await Get<IAudioEngine>().GetInputDevicesAsync()).First(d => d.IsLoopback);

        // No type is sent, so the route falls back to a Playlist player (asserted below). The
        // radio player below is made the same way and only gets a URL source through /load.
        var playlist = await CallAsync("POST", "/api/players", new { name = "Music" });
        // The type is given in lower case here and is still accepted, while "Speaker" in another
        // test is refused.
        var capture = await CallAsync("POST", "/api/players", new { name = "Desk", type = "loopback", inputDeviceId = loopback.Id });
        var radio = await CallAsync("POST", "/api/players", new { name = "Radio" });
        // Port 0 lets the OS choose a free port. The port it chose is read back from LocalEndpoint
        // to build the URL.
        var station = new TcpListener(IPAddress.Loopback, 0); // an internet radio on loopback, serving one WAV
        station.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)station.LocalEndpoint).Port}/live";
        // The fake station accepts exactly one connection, reads the request without parsing it,
        // and answers with a bare HTTP/1.0 status line followed by a 3-second WAV. Disposing the
        // client closes the socket, and with HTTP/1.0 and no Content-Length that close marks the
        // end of the body.
        var serving = Task.Run(async () =>
        {
            using var client = await station.AcceptTcpClientAsync();
            await client.GetStream().ReadAsync(new byte[4096]);
            await client.GetStream().WriteAsync((byte[])[.. "HTTP/1.0 200 OK\r\n\r\n"u8, .. File.ReadAllBytes(Wav("station.wav", 3))]);
        });
        // The load call connects to the station. Awaiting serving afterwards makes sure the reply
        // was fully written and that any exception from the server task surfaces in the test
        // before the listener stops.
        var load = await CallAsync("POST", $"/api/players/{Id(radio)}/load", new { pathOrUrl = url });
        await serving;
        station.Stop();
        // A local path that does not exist is refused with 400 and a message that quotes the path.
        var missing = await CallAsync("POST", $"/api/players/{Id(radio)}/load", new { pathOrUrl = Path.Combine(_dir, "gone.wav") });
        var listed = await CallAsync("GET", "/api/players");

        // Comparing tuples checks several values in one assertion: the status codes of create,
        // capture and load, plus the defaulted type.
        Assert.Equal((201, "Playlist", 201, 204), (playlist.Status, playlist.Body.GetProperty("type").GetString(), capture.Status, load.Status));
        Assert.Equal(loopback.Id, capture.Body.GetProperty("inputDeviceId").GetGuid());
        // The manager is read directly to confirm that the URL itself became the current track
        // path.
        Assert.Equal(url, (await Get<IPlayerManager>().GetByIdAsync(Id(radio)))!.CurrentTrackPath);
        Assert.Equal((400, $"Failed to load '{Path.Combine(_dir, "gone.wav")}'"), (missing.Status, missing.Body.GetString()));
        Assert.Contains(listed.Body.EnumerateArray(), p => p.GetProperty("name").GetString() == "Desk");
        foreach (var created in new[] { playlist, capture, radio })
            Assert.Equal(204, (await CallAsync("DELETE", $"/api/players/{Id(created)}")).Status);
        // Deleting the same player twice gives 404, so deletion really removed it.
        Assert.Equal(404, (await CallAsync("DELETE", $"/api/players/{Id(playlist)}")).Status);
    }

    [Fact]
    public async Task A_playlist_player_on_a_zone_plays_pauses_moves_seeks_and_stops()
    {
        // The licence predicate is bypassed until the end of the method, when the using disposes
        // the Undo.
        using var licensed = Licensed();
        // Three 5-second tracks, t0, t1 and t2, give next, previous and goto room to move in both
        // directions.
        var (player, zone, _) = await PlaylistPlayerAsync(5, 5, 5);
        var playerManager = Get<IPlayerManager>();
        // Each action must return 204. The state is then read straight from the manager, so the
        // test checks the effect and not only the status code.
        async Task<PlaybackState> Do(string action, object? body = null)
        {
            Assert.Equal(204, (await CallAsync("POST", $"/api/players/{player}/{action}", body)).Status);
            return (await playerManager.GetByIdAsync(player))!.State;
        }

        var played = await Do("play");
        var paused = await Do("pause");
        await Do("play");
        // From t0, next moves to t1. The path is read before previous moves back to t0.
        await Do("next");
        var afterNext = (await playerManager.GetByIdAsync(player))!.CurrentTrackPath;
        await Do("previous");
        // Index 2 selects t2, which the seek below keeps as the current track.
        await Do("goto", new { trackIndex = 2 });
        await Do("seek", new { position = 2.5 });
        var seeked = (await playerManager.GetByIdAsync(player))!;
        // Position and path are captured right after the seek and before stop resets them.
        var (position, path) = (seeked.Position.TotalSeconds, seeked.CurrentTrackPath);
        var stopped = await Do("stop");

        Assert.Equal((PlaybackState.Playing, PlaybackState.Paused, PlaybackState.Stopped), (played, paused, stopped));
        Assert.Equal((Path.Combine(_dir, "t1.wav"), Path.Combine(_dir, "t2.wav")), (afterNext, path));
        // Playback keeps running between the seek and the read, so up to one extra second past 2.5
        // is allowed.
        Assert.InRange(position, 2.5, 3.5);
        // Detaching the only zone leaves the player with no routes.
        Assert.Equal(204, (await CallAsync("POST", $"/api/players/{player}/detach-zones", new { zoneIds = new[] { zone } })).Status);
        Assert.Empty((await playerManager.GetByIdAsync(player))!.RoutedZoneIds);
    }

    [Fact]
    public async Task Player_routes_refuse_bad_sources_unlicensed_play_and_out_of_range_moves()
    {
        var loopback = (await Get<IAudioEngine>().GetInputDevicesAsync()).First(d => d.IsLoopback);
        // Two 5-second tracks. The out-of-range seek and goto below are measured against them.
        var (player, _, _) = await PlaylistPlayerAsync(5, 5);

        // A whitespace-only name counts as empty, and each of the next three creates is refused
        // with 400 for a different source rule.
        var unnamed = await CallAsync("POST", "/api/players", new { name = " " });
        var unknownType = await CallAsync("POST", "/api/players", new { name = "X", type = "Speaker" });
        var inputOnLoopback = await CallAsync("POST", "/api/players", new { name = "X", type = "Input", inputDeviceId = loopback.Id });
        var noDevice = await CallAsync("POST", "/api/players", new { name = "X", type = "Loopback" });
        // This play runs before Licensed is applied, so it goes through Program's predicate, which
        // refuses playback here.
        var unlicensed = await CallAsync("POST", $"/api/players/{player}/play");
        // The licence bypass is scoped to this block. The assertions after it see the normal
        // predicate again.
        using (Licensed())
        {
            await CallAsync("POST", $"/api/players/{player}/play");
            // Seeking to 60 s on a 5-second track still returns 204, yet the position read
            // afterwards stays under 5 s.
            var pastEnd = await CallAsync("POST", $"/api/players/{player}/seek", new { position = 60 });
            var negative = await CallAsync("POST", $"/api/players/{player}/seek", new { position = -1 });
            // Index 7 on a two-track playlist returns 204 but leaves t0 as the current track.
            var gotoPastEnd = await CallAsync("POST", $"/api/players/{player}/goto", new { trackIndex = 7 });
            var state = (await Get<IPlayerManager>().GetByIdAsync(player))!;
            Assert.Equal((204, 400, 204), (pastEnd.Status, negative.Status, gotoPastEnd.Status));
            Assert.True(state.Position.TotalSeconds < 5, $"position {state.Position.TotalSeconds}");
            Assert.EndsWith("t0.wav", state.CurrentTrackPath);
        }

        Assert.Equal((400, "Player name cannot be empty"), (unnamed.Status, unnamed.Body.GetString()));
        Assert.Equal("Unknown player type: Speaker", unknownType.Body.GetString());
        Assert.StartsWith("An Input player cannot use a loopback", inputOnLoopback.Body.GetString());
        Assert.Equal((400, "An input device is required for an Input or Loopback"), (noDevice.Status, noDevice.Body.GetString()));
        Assert.Equal((400, "Playback requires a valid license"), (unlicensed.Status, unlicensed.Body.GetString()));
        // An empty zone list is refused. A random player id then gives 404 for a control action.
        Assert.Equal(400, (await CallAsync("POST", $"/api/players/{player}/attach-zones", new { zoneIds = Array.Empty<Guid>() })).Status);
        Assert.Equal(404, (await CallAsync("POST", $"/api/players/{Guid.NewGuid()}/stop")).Status);
    }

    [Fact]
    public async Task Player_level_crossfade_mode_ducking_and_agc_settings_are_applied()
    {
        // A one-track playlist player, with the original playlist id kept to compare against the
        // working playlist later.
        var (player, _, playlist) = await PlaylistPlayerAsync(5);
        // Ducking can only be applied to an Input player, so a microphone player is made next to
        // the playlist player.
        var mic = await InputPlayerAsync();

        // The level is given in dB and read back in dB from the listing, with a tolerance of 0.1.
        var volume = await CallAsync("PUT", $"/api/players/{player}/volume", new { volumeDb = -6 });
        var mute = await CallAsync("PUT", $"/api/players/{player}/mute", new { isMuted = true });
        var crossfade = await CallAsync("PUT", $"/api/players/{player}/crossfade", new { crossfadeDuration = 3 });
        // Setting the mode through the player returns a playlistId in the reply. Below, that id
        // differs from the assigned playlist, and the original playlist keeps Sequential while the
        // returned one shows RepeatAll.
        var mode = await CallAsync("PUT", $"/api/players/{player}/mode", new { mode = "RepeatAll" });
        var agc = await CallAsync("PUT", $"/api/players/{player}/agc", new { enabled = true, targetLufs = -16, maxBoostDb = 6, speed = "Fast" });
        var ducking = await CallAsync("PUT", $"/api/players/{mic}/ducking", new { autoDuckOthers = true, duckLevel = 0.3, duckFadeMs = 200 });
        // The list is read once and both players are picked out of it by id.
        var listed = (await CallAsync("GET", "/api/players")).Body.EnumerateArray().ToList();
        var shown = listed.Single(p => p.GetProperty("id").GetGuid() == player);
        var micShown = listed.Single(p => p.GetProperty("id").GetGuid() == mic);
        var working = (await CallAsync("GET", $"/api/playlists/{mode.Body.GetProperty("playlistId").GetGuid()}")).Body;

        Assert.All(new[] { volume, mute, crossfade, agc, ducking }, r => Assert.Equal(204, r.Status));
        Assert.Equal(-6, shown.GetProperty("volumeDb").GetDouble(), 0.1);
        Assert.Equal((true, 3), (shown.GetProperty("isMuted").GetBoolean(), shown.GetProperty("crossfadeDuration").GetDouble()));
        Assert.Equal((true, -16), (shown.GetProperty("agc").GetProperty("enabled").GetBoolean(), shown.GetProperty("agc").GetProperty("targetLufs").GetDouble()));
        Assert.Equal((true, 0.3f, 200), (micShown.GetProperty("autoDuckOthers").GetBoolean(),
            micShown.GetProperty("duckLevel").GetSingle(), micShown.GetProperty("duckFadeMs").GetInt32()));
        Assert.Equal("RepeatAll", working.GetProperty("mode").GetString());
        Assert.NotEqual(playlist, working.GetProperty("id").GetGuid());
        Assert.Equal(PlaybackMode.Sequential, (await Get<IPlaylistManager>().GetByIdAsync(playlist))!.Mode);
    }

    [Fact]
    public async Task Player_settings_out_of_range_or_on_the_wrong_player_type_are_refused()
    {
        var (player, _, _) = await PlaylistPlayerAsync(5);
        var mic = await InputPlayerAsync();

        // Each call breaks exactly one rule: both volume forms at once, a fader above 1, crossfade
        // above 10 s, ducking on a non-Input player, duckLevel above 1, and targetLufs outside -24
        // to -10.
        var both = await CallAsync("PUT", $"/api/players/{player}/volume", new { volume = 0.5, volumeDb = -6 });
        var fader = await CallAsync("PUT", $"/api/players/{player}/volume", new { volume = 1.5 });
        var crossfade = await CallAsync("PUT", $"/api/players/{player}/crossfade", new { crossfadeDuration = 11 });
        var duckPlaylist = await CallAsync("PUT", $"/api/players/{player}/ducking", new { autoDuckOthers = true });
        var duckLevel = await CallAsync("PUT", $"/api/players/{mic}/ducking", new { autoDuckOthers = true, duckLevel = 2 });
        var agc = await CallAsync("PUT", $"/api/players/{player}/agc", new { enabled = true, targetLufs = -30 });

        Assert.Equal("Supply either volume or volumeDb, not both", both.Body.GetString());
        Assert.Equal("Volume must be between 0 and 1", fader.Body.GetString());
        Assert.Equal("Crossfade duration must be between 0 and 10 seconds", crossfade.Body.GetString());
        Assert.Equal("Auto-ducking is only available on Input (microphone) players.", duckPlaylist.Body.GetString());
        Assert.Equal("duckLevel must be between 0 and 1.", duckLevel.Body.GetString());
        Assert.Equal("targetLufs must be between -24 and -10.", agc.Body.GetString());
        Assert.All(new[] { both, fader, crossfade, duckPlaylist, duckLevel, agc }, r => Assert.Equal(400, r.Status));
        // None of the refused volume calls changed the player, so its volume is still 1.
        Assert.Equal(1f, (await Get<IPlayerManager>().GetByIdAsync(player))!.Volume.Value);
    }

    [Fact]
    public async Task Playlists_are_created_renamed_edited_exported_imported_and_deleted()
    {
        var created = await CallAsync("POST", "/api/playlists", new { name = "Morning" });
        var id = Id(created);
        var renamed = await CallAsync("PUT", $"/api/playlists/{id}", new { name = "Breakfast" });
        // Three 1-second tracks named a, b and c. Their titles come from the file names.
        await CallAsync("POST", $"/api/playlists/{id}/tracks", new { paths = new[] { Wav("a.wav", 1), Wav("b.wav", 1), Wav("c.wav", 1) } });
        // newOrder lists old indices in their new positions: [2,0,1] puts old c first, then a,
        // then b, as the title check below shows.
        var reordered = await CallAsync("POST", $"/api/playlists/{id}/reorder", new { newOrder = new[] { 2, 0, 1 } });
        var tracks = (await CallAsync("GET", $"/api/playlists/{id}")).Body.GetProperty("tracks").EnumerateArray().ToList();
        // After the reorder, tracks[1] is "a", so removing it leaves c and b. The exported file
        // and the playlist imported from it carry that order.
        var removed = await CallAsync("DELETE", $"/api/playlists/{id}/tracks", new { trackIds = new[] { tracks[1].GetProperty("id").GetGuid() } });
        var m3u = Path.Combine(_dir, "breakfast.m3u");
        var exported = await CallAsync("POST", $"/api/playlists/{id}/export", new { filePath = m3u });
        // The imported playlist takes its name from the file name without extension, "breakfast",
        // and its track duration is read back as 1 s.
        var imported = await CallAsync("POST", "/api/playlists/import", new { filePath = m3u });
        var deleted = await CallAsync("DELETE", $"/api/playlists/{id}");

        Assert.Equal((201, 204, 204, 204, 204, 204), (created.Status, renamed.Status, reordered.Status, removed.Status, exported.Status, deleted.Status));
        Assert.Equal(["c", "a", "b"], tracks.Select(t => t.GetProperty("title").GetString()));
        Assert.Equal((201, "breakfast"), (imported.Status, imported.Body.GetProperty("name").GetString()));
        Assert.Equal(["c", "b"], imported.Body.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("title").GetString()));
        Assert.Equal(1, imported.Body.GetProperty("tracks")[0].GetProperty("duration").GetDouble(), 0.01);
        Assert.Equal(404, (await CallAsync("GET", $"/api/playlists/{id}")).Status);
    }

    [Fact]
    public async Task Playlist_imports_keep_a_line_naming_a_missing_file_for_verify_and_refuse_bad_files()
    {
        var m3u = Path.Combine(_dir, "mixed.m3u");
        // The M3U mixes an EXTINF line whose duration is not a number, but whose title "Intro" is
        // still used, with a bare relative entry "gone.wav" that names no file. The import keeps
        // both entries, and verify later marks the second one invalid.
        File.WriteAllText(m3u, $"#EXTM3U\n#EXTINF:bad,Intro\n{Wav("intro.wav", 1)}\ngone.wav\n");
        // A .txt list is refused by extension, whatever it contains.
        File.WriteAllText(Path.Combine(_dir, "list.txt"), "a.wav\n");

        var imported = await CallAsync("POST", "/api/playlists/import", new { filePath = m3u });
        var verify = (await CallAsync("GET", $"/api/playlists/{Id(imported)}/verify")).Body;
        var unsupported = await CallAsync("POST", "/api/playlists/import", new { filePath = Path.Combine(_dir, "list.txt") });
        var missing = await CallAsync("POST", "/api/playlists/import", new { filePath = Path.Combine(_dir, "none.m3u") });
        // A one-element order on a two-track playlist fails the count check.
        var reorder = await CallAsync("POST", $"/api/playlists/{Id(imported)}/reorder", new { newOrder = new[] { 0 } });
        var unnamed = await CallAsync("POST", "/api/playlists", new { name = "" });

        Assert.Equal(["Intro", "gone"], imported.Body.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("title").GetString()));
        Assert.Equal((2, 1), (verify.GetProperty("totalTracks").GetInt32(), verify.GetProperty("invalidTracks").GetInt32()));
        Assert.Equal("File not found", verify.GetProperty("tracks")[1].GetProperty("errorMessage").GetString());
        Assert.StartsWith("Failed to import playlist: Playlist format '.txt' is not supported", unsupported.Body.GetString());
        Assert.Equal((400, $"File not found: {Path.Combine(_dir, "none.m3u")}"), (missing.Status, missing.Body.GetString()));
        Assert.Equal((400, "New order count must match track count"), (reorder.Status, reorder.Body.GetString()));
        Assert.Equal((400, "Playlist name is required"), (unnamed.Status, unnamed.Body.GetString()));
    }

    [Fact]
    public async Task Bulk_playlists_come_one_per_subfolder_and_a_missing_root_is_refused()
    {
        // Bulk import should make one playlist per subfolder: Jazz with 2 files and Rock with 1,
        // so 2 folders, 2 playlists and 3 tracks.
        var root = Directory.CreateDirectory(Path.Combine(_dir, "bulk")).FullName;
        foreach (var (folder, count) in new[] { ("Jazz", 2), ("Rock", 1) })
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            // Wav takes a path relative to the temp folder. The subfolder must exist first, which
            // is why it is created on the line above.
            for (var i = 0; i < count; i++) Wav(Path.Combine("bulk", folder, $"{folder}{i}.wav"), 0.5);
        }

        var bulk = await CallAsync("POST", "/api/playlists/bulk-from-folder", new { path = root });
        var missing = await CallAsync("POST", "/api/playlists/bulk-from-folder", new { path = Path.Combine(_dir, "nowhere") });
        // The shared app may hold other playlists, so only the two made here are picked out by
        // name.
        var playlists = (await CallAsync("GET", "/api/playlists")).Body.EnumerateArray()
            .Where(p => p.GetProperty("name").GetString() is "Jazz" or "Rock").ToList();

        Assert.Equal(200, bulk.Status);
        Assert.Equal((2, 2, 3), (bulk.Body.GetProperty("foldersFound").GetInt32(), bulk.Body.GetProperty("playlistsCreated").GetInt32(),
            bulk.Body.GetProperty("tracksAdded").GetInt32()));
        Assert.Equal([2, 1], playlists.OrderBy(p => p.GetProperty("name").GetString()).Select(p => p.GetProperty("trackCount").GetInt32()));
        Assert.Equal((400, $"Folder not found: {Path.Combine(_dir, "nowhere")}"), (missing.Status, missing.Body.GetString()));
        // Playlists are not tracked by Dispose, so these two are deleted here.
        foreach (var playlist in playlists) await CallAsync("DELETE", $"/api/playlists/{playlist.GetProperty("id").GetGuid()}");
    }

    [Fact]
    public async Task A_library_folder_is_added_scanned_searched_counted_and_removed()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "library")).FullName;
        Wav(Path.Combine("library", "Quokka Dawn.wav"), 2);
        Wav(Path.Combine("library", "Wombat Dusk.wav"), 1);
        // The shared library may already hold files from other tests, so the count is taken as a
        // baseline and the later check expects exactly two more.
        var before = (await CallAsync("GET", "/api/library/stats")).Body.GetProperty("totalFiles").GetInt32();

        var added = await CallAsync("POST", "/api/library/folders", new { path = folder, recursive = true, watchEnabled = false });
        // The scan answers 202 with a scanId. Waiting on the coordinator for that id ensures the
        // files are indexed before search and stats are read.
        var scan = await CallAsync("POST", $"/api/library/folders/{Id(added)}/scan");
        await Get<LibraryScanCoordinator>().WaitForCompletionAsync(scan.Body.GetProperty("scanId").GetGuid());
        // The trailing-star query matches the "Quokka Dawn" title, written in a different case,
        // and not "Wombat Dusk".
        var found = await CallAsync("GET", "/api/library/files?query=quokka*");
        // This filter is checked with at least 1 rather than an exact count, because files from
        // other tests may also pass it.
        var count = await CallAsync("GET", "/api/library/files/count?durationMin=2");
        var stats = (await CallAsync("GET", "/api/library/stats")).Body;
        var removed = await CallAsync("DELETE", $"/api/library/folders/{Id(added)}");

        Assert.Equal((201, 202, 204), (added.Status, scan.Status, removed.Status));
        var file = Assert.Single(found.Body.EnumerateArray());
        Assert.Equal(("Quokka Dawn", 2.0), (file.GetProperty("title").GetString(), file.GetProperty("durationSeconds").GetDouble()));
        Assert.True(count.Body.GetProperty("totalCount").GetInt32() >= 1);
        Assert.Equal(before + 2, stats.GetProperty("totalFiles").GetInt32());
        // Once the folder is removed, its files drop out of search. A second removal gives 404.
        Assert.Empty((await CallAsync("GET", "/api/library/files?query=quokka*")).Body.EnumerateArray());
        Assert.Equal(404, (await CallAsync("DELETE", $"/api/library/folders/{Id(added)}")).Status);
    }

    [Fact]
    public async Task Library_folders_already_held_missing_or_unknown_are_refused()
    {
        // This creates held/inner and keeps the parent held. Adding held recursively makes inner a
        // covered subfolder.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "held", "inner")).Parent!.FullName;
        var added = await CallAsync("POST", "/api/library/folders", new { path = folder, recursive = true });

        var again = await CallAsync("POST", "/api/library/folders", new { path = folder, recursive = true });
        // A subfolder of a recursive folder already held gives 409 "covered", and the reply names
        // the enclosing folder's id.
        var inner = await CallAsync("POST", "/api/library/folders", new { path = Path.Combine(folder, "inner") });
        var missing = await CallAsync("POST", "/api/library/folders", new { path = Path.Combine(_dir, "absent") });
        var unknownScan = await CallAsync("POST", $"/api/library/folders/{Guid.NewGuid()}/scan");

        Assert.Equal((409, "exists"), (again.Status, again.Body.GetProperty("reason").GetString()));
        Assert.Equal((409, "covered"), (inner.Status, inner.Body.GetProperty("reason").GetString()));
        Assert.Equal(Id(added), inner.Body.GetProperty("folder").GetProperty("id").GetGuid());
        Assert.Equal((400, $"Directory does not exist: {Path.Combine(_dir, "absent")}"), (missing.Status, missing.Body.GetString()));
        Assert.Equal(404, unknownScan.Status);
    }

    [Fact]
    public async Task Workspace_window_layout_and_ui_state_are_saved_to_a_file_and_loaded_back()
    {
        var (player, zone, playlist) = await PlaylistPlayerAsync(5);
        var file = Path.Combine(_dir, "studio.obmenia");
        // Window, layout and UI state are all set before the save, so the file has to carry all
        // three back.
        await CallAsync("PUT", "/api/workspace/window-state", new { x = 10, y = 20, width = 1280, height = 720, isMaximized = true });
        await CallAsync("PUT", "/api/workspace/layout-state", new { layoutState = "{\"split\":0.4}" });
        await CallAsync("PUT", "/api/workspace/ui-state", new { activeActivityView = "players", playerSortMode = "name" });
        // The explicit mark makes isDirty true. A save then clears it, which is checked on the
        // save reply.
        await CallAsync("POST", "/api/workspace/mark-dirty");
        var dirty = (await CallAsync("GET", "/api/workspace")).Body;

        var saved = await CallAsync("POST", "/api/workspace/save", new { filePath = file });
        // The player is deleted between save and load, so the load itself has to recreate it with
        // its playlist and zone route.
        Assert.Equal(204, (await CallAsync("DELETE", $"/api/players/{player}")).Status);
        var loaded = await CallAsync("POST", "/api/workspace/load", new { filePath = file });
        var restored = await Get<IPlayerManager>().GetByIdAsync(player);

        Assert.True(dirty.GetProperty("isDirty").GetBoolean());
        Assert.Equal((200, "studio", false), (saved.Status, saved.Body.GetProperty("name").GetString(), saved.Body.GetProperty("isDirty").GetBoolean()));
        Assert.Equal((200, "studio"), (loaded.Status, loaded.Body.GetProperty("name").GetString()));
        Assert.Equal((1280, true), (loaded.Body.GetProperty("windowState").GetProperty("width").GetInt32(),
            loaded.Body.GetProperty("windowState").GetProperty("isMaximized").GetBoolean()));
        // The layout state travels as an opaque JSON string, so it is parsed to check the split
        // value.
        Assert.Equal(0.4, JsonNode.Parse(loaded.Body.GetProperty("layoutState").GetString()!)!["split"]!.GetValue<double>());
        Assert.Equal(("players", "name"), (loaded.Body.GetProperty("uiState").GetProperty("activeActivityView").GetString(),
            loaded.Body.GetProperty("uiState").GetProperty("playerSortMode").GetString()));
        Assert.Equal(playlist, restored!.PlaylistId);
        Assert.Equal([zone], restored.RoutedZoneIds);
    }

    [Fact]
    public async Task Loading_a_workspace_whose_devices_are_gone_reports_the_mismatch_once_and_a_missing_file_is_refused()
    {
        var (_, zone, _) = await PlaylistPlayerAsync(5);
        var file = Path.Combine(_dir, "moved.obmenia");
        await CallAsync("POST", "/api/workspace/save", new { filePath = file });
        var json = JsonNode.Parse(File.ReadAllText(file))!;
        // The saved file is edited so that the zone points at a device key no output has, and an
        // input device that doesn't exist is added. That gives one missing output and one missing
        // input.
        json["zoneDefinitions"]!.AsArray().Single(z => z!["id"]!.GetValue<Guid>() == zone)!["deviceKey"] = "USB Speakers (gone)";
        json["inputDevices"]!.AsArray().Add(new JsonObject { ["id"] = Guid.NewGuid(), ["name"] = "USB Mic (gone)", ["deviceType"] = 0 });
        File.WriteAllText(file, json.ToJsonString());

        var check = (await CallAsync("POST", "/api/workspace/check-mismatch", new { filePath = file })).Body;
        // Loading still succeeds despite the mismatch. The zone is left unassigned, as the last
        // assertion shows.
        var loaded = await CallAsync("POST", "/api/workspace/load", new { filePath = file });
        // The first consume returns the pending mismatch. The second returns a body with no JSON
        // value, so the report is handed out once.
        var consumed = await CallAsync("POST", "/api/workspace/consume-mismatch");
        var again = await CallAsync("POST", "/api/workspace/consume-mismatch");
        var missing = await CallAsync("POST", "/api/workspace/load", new { filePath = Path.Combine(_dir, "none.obmenia") });

        Assert.True(check.GetProperty("hasMismatch").GetBoolean());
        Assert.Equal("USB Speakers (gone)", Assert.Single(check.GetProperty("missingDevices").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal("USB Mic (gone)", Assert.Single(check.GetProperty("missingInputDevices").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(200, loaded.Status);
        Assert.Equal("USB Mic (gone)", Assert.Single(consumed.Body.GetProperty("missingInputDevices").EnumerateArray()).GetProperty("deviceName").GetString());
        Assert.Equal(JsonValueKind.Undefined, again.Body.ValueKind);
        Assert.Equal((404, $"Workspace file not found: {Path.Combine(_dir, "none.obmenia")}"), (missing.Status, missing.Body.GetString()));
        Assert.False((await Get<IZoneManager>().GetByIdAsync(zone))!.IsAssigned);
    }

    [Fact]
    public async Task Eq_and_compressor_presets_are_saved_and_applied_to_a_zone_by_name()
    {
        var (_, zone, _) = await PlaylistPlayerAsync(5);
        // Ten band gains. Names are suffixed with the zone id so that they don't clash with other
        // runs in the shared presets file.
        float[] bands = [3, 2, 1, 0, 0, 0, 0, 1, 2, 3];
        var eq = await CallAsync("POST", "/api/presets/eq", new { name = "Warm " + zone, bands });
        var comp = await CallAsync("POST", "/api/presets/compressor",
            new { name = "Voice " + zone, threshold = -18, ratio = 4, attackMs = 5, releaseMs = 150, makeupGain = 2 });
        var renamed = await CallAsync("PUT", $"/api/presets/eq/{Id(eq)}", new { name = "Warmer " + zone });
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");

        // The preset is named in lower case but is still found, so the lookup by name ignores
        // case.
        var eqReply = await mcp.CallToolAsync("set_equalizer", new { zoneId = zone.ToString(), preset = "warmer " + zone });
        var compReply = await mcp.CallToolAsync("set_compressor", new { zoneId = zone.ToString(), preset = "Voice " + zone });
        var applied = (await Get<IZoneManager>().GetByIdAsync(zone))!;

        Assert.Equal((201, 201, 204), (eq.Status, comp.Status, renamed.Status));
        // Tool replies are plain text, and any failure in either reply starts with "Error".
        Assert.DoesNotContain("Error", eqReply + compReply);
        Assert.Equal(bands, applied.Equalizer.Bands);
        Assert.True(applied.Equalizer.Enabled);
        Assert.Equal((-18f, 4f, 150f, true), (applied.Compressor.Threshold, applied.Compressor.Ratio, applied.Compressor.ReleaseMs, applied.Compressor.Enabled));
        // Presets are stored in a JSON file under the app's Home, and that file now holds the
        // renamed name.
        Assert.Contains("Warmer " + zone, File.ReadAllText(Path.Combine(app.Home, ".config", "OBMENIA", "presets.json")));
        Assert.Contains((await CallAsync("GET", "/api/presets/compressor")).Body.EnumerateArray(), p => p.GetProperty("name").GetString() == "Voice " + zone);
        // The presets live in the shared file, so both are deleted again.
        Assert.Equal(204, (await CallAsync("DELETE", $"/api/presets/eq/{Id(eq)}")).Status);
        Assert.Equal(204, (await CallAsync("DELETE", $"/api/presets/compressor/{Id(comp)}")).Status);
    }

    [Fact]
    public async Task Presets_without_a_name_unknown_ids_and_unknown_names_are_refused()
    {
        var (_, zone, _) = await PlaylistPlayerAsync(5);
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");

        var unnamed = await CallAsync("POST", "/api/presets/eq", new { name = " ", bands = new float[10] });
        var unknownUpdate = await CallAsync("PUT", $"/api/presets/compressor/{Guid.NewGuid()}", new { name = "X" });
        var unknownDelete = await CallAsync("DELETE", $"/api/presets/eq/{Guid.NewGuid()}");
        // An unknown name answers with the list of presets that are available. That list ends with
        // "flat.", and the zone's EQ stays flat.
        var unknownName = await mcp.CallToolAsync("set_equalizer", new { zoneId = zone.ToString(), preset = "No such preset" });

        Assert.Equal((400, 404, 404), (unnamed.Status, unknownUpdate.Status, unknownDelete.Status));
        Assert.StartsWith("Error: EQ preset 'No such preset' not found. Available presets:", unknownName);
        Assert.EndsWith("flat.", unknownName);
        Assert.Equal(EqualizerSettings.Flat.Bands, (await Get<IZoneManager>().GetByIdAsync(zone))!.Equalizer.Bands);
    }

    [Fact]
    public async Task Mcp_tools_fill_a_playlist_play_it_search_the_library_and_save_and_load_the_workspace()
    {
        using var licensed = Licensed();
        // Only the zone is used. The player and playlist the helper made stay idle.
        var zone = (await PlaylistPlayerAsync(30)).Zone;
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "mcp")).FullName;
        // Two 30-second tracks, long enough for seek 4.5 to land inside the first one played.
        string[] tracks = [Wav(Path.Combine("mcp", "Numbat One.wav"), 30), Wav(Path.Combine("mcp", "Numbat Two.wav"), 30)];
        var libraryFolder = await CallAsync("POST", "/api/library/folders", new { path = folder });
        await Get<LibraryScanCoordinator>().WaitForCompletionAsync(
            (await CallAsync("POST", $"/api/library/folders/{Id(libraryFolder)}/scan")).Body.GetProperty("scanId").GetGuid());
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");
        // Create replies carry "ID: " followed by the 36-character GUID text, which is sliced out
        // and parsed.
        Guid IdIn(string reply) => Guid.Parse(reply.Split("ID: ")[1][..36]);

        var search = await mcp.CallToolAsync("search_library", new { query = "numbat*" });
        var player = IdIn(await mcp.CallToolAsync("create_player", new { name = "Mcp player" }));
        // This player is made by a tool and not by the helper, so it is added here for Dispose.
        _players.Add(player);
        var playlist = IdIn(await mcp.CallToolAsync("create_playlist", new { name = "Mcp list" }));
        var added = await mcp.CallToolAsync("manage_tracks", new { action = "add", playlistId = playlist.ToString(), items = string.Join(",", tracks) });
        // Reorder "1,0" swaps the two tracks, so play starts on Numbat Two (tracks[1]).
        await mcp.CallToolAsync("manage_tracks", new { action = "reorder", playlistId = playlist.ToString(), items = "1,0" });
        // The mode is given in lower case and is still accepted. The workspace resource shows it
        // as RepeatAll.
        await mcp.CallToolAsync("set_playback_mode", new { playlistId = playlist.ToString(), mode = "repeatall" });
        await mcp.CallToolAsync("assign_playlist", new { playerId = player.ToString(), playlistId = playlist.ToString() });
        await CallAsync("POST", $"/api/players/{player}/attach-zones", new { zoneIds = new[] { zone } });
        var play = await mcp.CallToolAsync("control_playback", new { playerId = player.ToString(), action = "play" });
        // The state is read right after the seek. The 4.5 to 5.5 range allows for playback moving
        // on before the read.
        await mcp.CallToolAsync("control_playback", new { playerId = player.ToString(), action = "seek", position = 4.5 });
        var playing = (await Get<IPlayerManager>().GetByIdAsync(player))!;
        var (state, path, position) = (playing.State, playing.CurrentTrackPath, playing.Position.TotalSeconds);
        // A bare filename gets the .obmenia extension, which is what list and load then use.
        var saved = await mcp.CallToolAsync("manage_workspace", new { action = "save", filename = "mcp-jobs" });
        var listed = await mcp.CallToolAsync("get_workspace_info", new { action = "list" });
        var loaded = await mcp.CallToolAsync("manage_workspace", new { action = "load", filename = "mcp-jobs" });
        // The workspace resource is read over raw JSON-RPC, and its first content entry holds the
        // text summary.
        var resource = (await mcp.RequestAsync("resources/read", new { uri = "obmenia://workspace" }))!["contents"]![0]!["text"]!.GetValue<string>();

        Assert.StartsWith($"Found 2 file(s):", search);
        Assert.Contains(tracks[0], search);
        Assert.Equal("Added 2 track(s) to playlist 'Mcp list'. Total tracks: 2.", added);
        Assert.Equal($"Player 'Mcp player' is now playing.", play);
        Assert.Equal((PlaybackState.Playing, tracks[1]), (state, path));
        Assert.InRange(position, 4.5, 5.5);
        Assert.Equal("Workspace saved to: mcp-jobs.obmenia.", saved);
        Assert.Contains("mcp-jobs.obmenia", listed);
        Assert.Equal("Workspace 'mcp-jobs' loaded from: mcp-jobs.obmenia.", loaded);
        Assert.Contains("Playlist: Mcp list (2 tracks, mode: RepeatAll)", resource);
        Assert.Contains($"Routed to: {(await Get<IZoneManager>().GetByIdAsync(zone))!.Name} ({zone})", resource);
    }

    [Fact]
    public async Task Mcp_tools_answer_bad_arguments_missing_files_and_unlicensed_play_with_errors()
    {
        var (player, _, playlist) = await PlaylistPlayerAsync(5);
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");

        var seek = await mcp.CallToolAsync("control_playback", new { playerId = player.ToString(), action = "seek" });
        var action = await mcp.CallToolAsync("control_playback", new { playerId = player.ToString(), action = "rewind" });
        // A raw tools/call is used so that the isError flag can be seen. No Licensed is active, so
        // play is refused and the player stays Stopped.
        var unlicensed = await mcp.RequestAsync("tools/call", new { name = "control_playback", arguments = new { playerId = player.ToString(), action = "play" } });
        // The playlist has one track, so two indices fail the one-index-per-track rule.
        var reorder = await mcp.CallToolAsync("manage_tracks", new { action = "reorder", playlistId = playlist.ToString(), items = "0,1" });
        var mode = await mcp.CallToolAsync("set_playback_mode", new { playlistId = playlist.ToString(), mode = "Loop" });
        var load = await mcp.CallToolAsync("manage_workspace", new { action = "load", filename = "nowhere" });

        Assert.Equal("Error: Seek position is required when action is 'seek'.", seek);
        Assert.StartsWith("Error: Unknown action 'rewind'.", action);
        Assert.True(unlicensed!["isError"]!.GetValue<bool>());
        Assert.Equal(PlaybackState.Stopped, (await Get<IPlayerManager>().GetByIdAsync(player))!.State);
        Assert.Equal("Error: Reorder requires exactly 1 indices (one per track), got 2.", reorder);
        Assert.StartsWith("Error: Invalid playback mode 'Loop'.", mode);
        Assert.Equal("Error: Workspace file 'nowhere.obmenia' not found.", load);
    }

    // ---- harness ----

    private T Get<T>() where T : notnull => app.Services.GetRequiredService<T>();

    /// <summary>
    /// Every route call goes through Routes against the shared app's services and returns the
    /// status code and the parsed JSON body.
    /// </summary>
    private Task<(int Status, JsonElement Body)> CallAsync(string method, string path, object? body = null) =>
        Routes.CallAsync(app.Services, method, path, body);

    private static Guid Id((int Status, JsonElement Body) created) => created.Body.GetProperty("id").GetGuid();

    /// <summary>A zone on the stand-in output, a playlist of WAV tracks and a player on both, made through the routes.</summary>
    private async Task<(Guid Player, Guid Zone, Guid Playlist)> PlaylistPlayerAsync(params double[] seconds)
    {
        // The zone is created directly on the manager. The first 6 hex characters of a fresh GUID
        // make its name unique within the shared app.
        var zone = await Get<IZoneManager>().CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Zone " + Guid.NewGuid().ToString("N")[..6],
            "Speakers (OBMENIA Stand-in Audio)", 0, isStereo: true));
        _zones.Add(zone.Id);
        var playlist = Id(await CallAsync("POST", "/api/playlists", new { name = "Jobs" }));
        // Tracks are named by position: seconds (5, 5, 5) give t0.wav, t1.wav and t2.wav, 5 s
        // each, in the test's temp folder.
        var paths = seconds.Select((s, i) => Wav($"t{i}.wav", s)).ToArray();
        Assert.Equal(204, (await CallAsync("POST", $"/api/playlists/{playlist}/tracks", new { paths })).Status);
        var player = Id(await CallAsync("POST", "/api/players", new { name = "Jobs player" }));
        _players.Add(player);
        // The playlist is assigned and the zone attached through the routes. Each call must return
        // 204 before the ids are handed back.
        Assert.Equal(204, (await CallAsync("PUT", $"/api/players/{player}/playlist", new { playlistId = playlist })).Status);
        Assert.Equal(204, (await CallAsync("POST", $"/api/players/{player}/attach-zones", new { zoneIds = new[] { zone.Id } })).Status);
        return (player, zone.Id, playlist);
    }

    /// <summary>An Input player, made as a workspace restore makes one: the stand-in has no microphone for the route.</summary>
    private async Task<Guid> InputPlayerAsync()
    {
        // The first input device the engine reports is used, and it is bound on the player created
        // directly through the manager.
        var device = (await Get<IAudioEngine>().GetInputDevicesAsync()).First();
        var player = await Get<IPlayerManager>().CreateAsync(new Player(Guid.NewGuid(), "Mic") { Type = SourceType.Input, InputDeviceId = device.Id });
        _players.Add(player.Id);
        return player.Id;
    }

    /// <summary>
    /// The name may contain subfolders relative to the temp folder. The path returned is the one
    /// the tests pass to routes and compare against.
    /// </summary>
    private string Wav(string name, double seconds) => AudioRig.WriteSine(Path.Combine(_dir, name), seconds);

    /// <summary>Lets playback through the licence predicate for the test's length; then the predicate is Program's again.</summary>
    private IDisposable Licensed()
    {
        // The player manager is shared across the collection, so the Undo must put Program's
        // predicate back. Later tests expect unlicensed play to be refused.
        var players = Get<IPlayerManager>();
        players.SetPlaybackLicenseCheck(() => true);
        var licence = Get<LicenseManager>();
        return new Undo(() => players.SetPlaybackLicenseCheck(() => LicenseFeatures.IsOperational(licence)));
    }

    /// <summary>
    /// Internal so that WorkspaceRestartJobTests can reuse it to run its clean-up action at the end
    /// of a using scope.
    /// </summary>
    internal sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>
    /// Clean-up is synchronous because xUnit calls IDisposable.Dispose. The async manager calls are
    /// awaited with Result and Wait.
    /// </summary>
    public void Dispose()
    {
        // Each player is looked up before it is deleted, because a test may already have deleted
        // it.
        foreach (var player in _players)
            if (Get<IPlayerManager>().GetByIdAsync(player).Result is not null) Get<IPlayerManager>().DeleteAsync(player).Wait();
        Get<IZoneManager>().DeleteManyAsync(_zones).Wait();
        // Library folders are removed by path prefix, which also catches folders a test added but
        // did not remove.
        foreach (var folder in Get<IMediaLibrary>().GetFoldersAsync().Result.Where(f => f.Path.StartsWith(_dir)))
            Get<IMediaLibrary>().RemoveFolderAsync(folder.Id).Wait();
        // An IOException while deleting the temp folder is ignored, so a failed clean-up doesn't
        // fail the test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// A workspace saved by one run of the app and loaded into the next run on the same machine's data
/// (HOME, library database); outside the shared app's collection, so one app runs at a time.
/// </summary>
public sealed class WorkspaceRestartJobTests
{
    [Fact]
    public async Task A_saved_workspace_loads_into_a_fresh_app_with_its_zones_players_and_playlists()
    {
        // This app is built and initialised by hand outside the collection, so it can be disposed
        // before the second app starts.
        var first = new ApiApp();
        await ((IAsyncLifetime)first).InitializeAsync();
        try
        {
            var file = Path.Combine(first.Home, "show.obmenia");
            var wav = AudioRig.WriteSine(Path.Combine(first.Home, "song.wav"), 1);
            var zone = await first.Services.GetRequiredService<IZoneManager>().CreateAsync(
                new ZoneDefinition(Guid.NewGuid(), "Hall", "Speakers (OBMENIA Stand-in Audio)", 0, isStereo: true));
            var playlist = (await Routes.CallAsync(first.Services, "POST", "/api/playlists", new { name = "Show" })).Body.GetProperty("id").GetGuid();
            await Routes.CallAsync(first.Services, "POST", $"/api/playlists/{playlist}/tracks", new { paths = new[] { wav } });
            var player = (await Routes.CallAsync(first.Services, "POST", "/api/players", new { name = "Stage" })).Body.GetProperty("id").GetGuid();
            await Routes.CallAsync(first.Services, "PUT", $"/api/players/{player}/playlist", new { playlistId = playlist });
            await Routes.CallAsync(first.Services, "POST", $"/api/players/{player}/attach-zones", new { zoneIds = new[] { zone.Id } });
            // A volume of 0.25 is a non-default value, so the load has to restore it from the
            // file.
            await Routes.CallAsync(first.Services, "PUT", $"/api/players/{player}/volume", new { volume = 0.25 });
            Assert.Equal(200, (await Routes.CallAsync(first.Services, "POST", "/api/workspace/save", new { filePath = file })).Status);
            // The first app is disposed here, before the second starts, so that only one runs at a
            // time.
            await first.DisposeAsync();

            await using var second = new WebApplicationFactory<Program>();
            // The release action runs ReleaseAudioAsync on the second app's services when the
            // scope ends.
            using var release = new PlayerLibraryJobTests.Undo(() => ApiApp.ReleaseAudioAsync(second.Services).Wait());
            // The player is read before any load. The NotNull assertion shows the fresh app
            // already knows it from the data left by the first run.
            var started = await second.Services.GetRequiredService<IPlayerManager>().GetByIdAsync(player);
            var loaded = await Routes.CallAsync(second.Services, "POST", "/api/workspace/load", new { filePath = file });
            var restored = (await second.Services.GetRequiredService<IPlayerManager>().GetByIdAsync(player))!;
            var hall = await second.Services.GetRequiredService<IZoneManager>().GetByIdAsync(zone.Id);
            var show = (await Routes.CallAsync(second.Services, "GET", $"/api/playlists/{playlist}")).Body;

            Assert.NotNull(started);
            Assert.Equal((200, "show"), (loaded.Status, loaded.Body.GetProperty("name").GetString()));
            Assert.Equal(("Stage", playlist, 0.25f), (restored.Name, restored.PlaylistId, restored.Volume.Value));
            Assert.Equal([zone.Id], restored.RoutedZoneIds);
            // The zone's device still exists in this run, so, unlike the mismatch test, the zone
            // comes back assigned.
            Assert.True(hall!.IsAssigned);
            Assert.Equal(wav, Assert.Single(show.GetProperty("tracks").EnumerateArray()).GetProperty("path").GetString());
        }
        finally
        {
            // Disposing in finally also releases the first app when the test fails before its
            // earlier disposal.
            await ((IAsyncLifetime)first).DisposeAsync();
        }
    }
}
