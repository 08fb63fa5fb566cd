/*
 * Tests playlist storage, M3U import and export, the migration of version 1.0 workspaces and the
 * bulk import from library folders, all against the test bed's database. Changes go through the
 * bed's playlist manager, and a second SqlitePlaylistManager over the same database confirms what
 * was persisted. WAV files give the tracks real lengths, so probed durations can be checked.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;
using OBMENIA.Media.Managers;
using OBMENIA.Media.Migration;
using OBMENIA.Media.Services;
using OBMENIA.Tests.Audio;

namespace OBMENIA.Tests.Media;

[Collection(nameof(AudioRig))]
public class PlaylistTests
{
    [Fact]
    public async Task Playlists_are_created_renamed_reordered_and_shuffled_in_the_database()
    {
        using var bed = new MediaTestBed();
        var a = bed.WriteWav("a.wav", 1, 2);
        var b = bed.WriteWav("b.wav", 1, 1);
        var playlist = await bed.Playlists.CreateAsync(new Playlist(Guid.NewGuid(), "Draft"));
        // The tracks are created without durations; the assertions of 1.0 and 2.0 seconds later
        // show these are probed from the WAV files.
        await bed.Playlists.AddTracksAsync(playlist.Id, [new Track(Guid.NewGuid(), a, "A"), new Track(Guid.NewGuid(), b, "B")]);

        playlist.Name = "Evening";
        await bed.Playlists.UpdateAsync(playlist);
        // Each entry gives the old index of the track for that slot, so [1, 0] turns A, B into B,
        // A.
        await bed.Playlists.ReorderTracksAsync(playlist.Id, [1, 0]);
        await bed.Playlists.SetModeAsync(playlist.Id, PlaybackMode.Shuffle);

        // A fresh manager over the same database proves the rename, the new order and the mode
        // were stored, not only held in memory.
        var reloaded = new SqlitePlaylistManager(bed.Db, NullLogger<SqlitePlaylistManager>.Instance);
        await reloaded.InitializeAsync();
        var stored = await reloaded.GetByIdAsync(playlist.Id);
        Assert.Equal(("Evening", PlaybackMode.Shuffle), (stored!.Name, stored.Mode));
        // Shuffle order is random, so sorting it only checks that it is a permutation of the two
        // track indexes.
        Assert.Equal([0, 1], stored.ShuffleOrder!.Order());
        Assert.Equal(["B", "A"], stored.Tracks.Select(t => t.Title));
        Assert.Equal([1.0, 2.0], stored.Tracks.Select(t => Math.Round(t.Duration.TotalSeconds, 2)));
    }

    [Fact]
    public async Task Reordering_a_shuffled_playlist_keeps_the_current_track()
    {
        using var bed = new MediaTestBed();
        var playlist = await bed.Playlists.CreateAsync(new Playlist(Guid.NewGuid(), "Mix") { Mode = PlaybackMode.Shuffle });
        await bed.Playlists.AddTracksAsync(playlist.Id, new[] { "A", "B", "C" }.Select(t => new Track(Guid.NewGuid(), bed.WriteWav(t + ".wav", 1, 1), t)));
        // With order [2, 0, 1] and current index 0, the current track is Tracks[2], which is "C".
        playlist.ShuffleOrder = [2, 0, 1];
        playlist.CurrentIndex = 0;

        // Reversing the tracks to C, B, A moves "C" to index 0. The assertion reads the instance
        // returned by CreateAsync, so reordering must rewrite its shuffle order until
        // ShuffleOrder[CurrentIndex] is 0 again.
        await bed.Playlists.ReorderTracksAsync(playlist.Id, [2, 1, 0]);

        Assert.Equal("C", playlist.Tracks[playlist.ShuffleOrder![playlist.CurrentIndex]].Title);
    }

    [Fact]
    public async Task M3U_import_probes_durations_and_export_writes_it_back_while_reimport_resyncs()
    {
        using var bed = new MediaTestBed();
        bed.WriteWav("songs/one.wav", 2, 3);
        var m3u = Path.Combine(bed.Root, "songs", "mix.m3u");
        // The EXTINF length of -1 gives no duration, and "one.wav" is relative to the folder that
        // holds the playlist.
        File.WriteAllText(m3u, "#EXTM3U\n#EXTINF:-1,First\none.wav\n");

        var imported = await bed.Playlists.ImportAsync(m3u);
        // The name is the M3U file name without its extension, and the 3 seconds are probed from
        // the WAV file.
        Assert.Equal(("mix", 3.0), (imported.Name, Math.Round(imported.Tracks[0].Duration.TotalSeconds, 2)));
        var exported = Path.Combine(bed.Root, "out.m3u");
        await bed.Playlists.ExportAsync(imported.Id, exported);
        // Importing the exported file gives back the same playlist id, renamed to "out", rather
        // than creating a second playlist.
        var again = await bed.Playlists.ImportAsync(exported);

        // The export writes the probed length as whole seconds and replaces the relative entry
        // with the absolute path.
        Assert.Equal(["#EXTM3U", "#EXTINF:3,First", Path.Combine(bed.Root, "songs", "one.wav")], File.ReadAllLines(exported));
        Assert.Equal((imported.Id, "out"), (again.Id, again.Name));
        Assert.Single(await bed.Playlists.GetAllAsync());
    }

    [Fact]
    public async Task Migrator_moves_v1_workspace_playlists_into_the_database()
    {
        using var bed = new MediaTestBed();
        var inline = new Playlist(Guid.NewGuid(), "Old") { Tracks = { new Track(Guid.NewGuid(), "/music/x.mp3", "X") } };
        var workspace = new Workspace { Version = "1.0", Playlists = [inline] };
        var migrator = new PlaylistMigrator(bed.Db, NullLogger<PlaylistMigrator>.Instance);

        // The first call migrates and sets the version to 2.0, so the second call finds nothing to
        // do and returns false.
        Assert.True(await migrator.MigrateIfNeededAsync(workspace));
        Assert.False(await migrator.MigrateIfNeededAsync(workspace));

        Assert.Equal("2.0", workspace.Version);
        Assert.Equal([inline.Id], workspace.PlaylistIds!);
        Assert.Empty(workspace.Playlists);
        var stored = await bed.Db.GetPlaylistAsync(inline.Id);
        Assert.Equal(("Old", "X"), (stored!.Name, stored.Tracks.Single().Title));

        // A playlist that fails (no name) keeps the workspace at 1.0 with its inline list; a cancel throws.
        var failing = new Workspace { Version = "1.0", Playlists = [inline, new Playlist(Guid.NewGuid(), null!)] };
        // The first playlist in this list is already stored, so the failure comes only from the
        // unnamed one.
        Assert.False(await migrator.MigrateIfNeededAsync(failing));
        Assert.Equal(("1.0", 2), (failing.Version, failing.Playlists.Count));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => migrator.MigrateIfNeededAsync(failing, new CancellationToken(true)));
    }

    [Fact]
    public async Task Bulk_import_makes_one_playlist_per_folder_and_a_second_run_syncs_them()
    {
        using var bed = new MediaTestBed();
        bed.WriteWav("lib/Rock/r1.wav", 2, 1);
        bed.WriteWav("lib/Rock/r2.wav", 2, 1);
        bed.WriteWav("lib/Jazz/j1.wav", 2, 1);
        var folder = (await bed.Library.AddFolderAsync(Path.Combine(bed.Root, "lib"), true, false)).Folder!;
        await bed.Library.ScanFolderAsync(folder.Id);
        var importer = new BulkPlaylistImporter(bed.Db, bed.Playlists, bed, NullLogger<BulkPlaylistImporter>.Instance);

        var first = await importer.ImportAsync(Path.Combine(bed.Root, "lib"));
        var second = await importer.ImportAsync(Path.Combine(bed.Root, "lib"));

        // On the second run, the count in the second position moves to the third and the fourth
        // drops from 3 to 0. This matches the test name: the same folders are synced, not created
        // again.
        Assert.Equal(new BulkImportResult(2, 2, 0, 3, 0), first);
        Assert.Equal(new BulkImportResult(2, 0, 2, 0, 0), second);
        var lists = await bed.Playlists.GetAllAsync();
        Assert.Equal([("Jazz", 1), ("Rock", 2)], lists.OrderBy(p => p.Name).Select(p => (p.Name, p.Tracks.Count)));
        // Across both imports, exactly one PlaylistChangedEvent reaches the bed's event list.
        Assert.Single(bed.Events.OfType<PlaylistChangedEvent>());
    }
}
