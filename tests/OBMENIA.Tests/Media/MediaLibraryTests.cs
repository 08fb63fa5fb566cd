/*
 * Exercises the media library against real WAV files that the test bed writes under its root
 * folder. Each test registers a folder, scans it or lets the watcher react, and then queries the
 * library through its lookups, stats, counts, search and the MCP library tool. The AudioRig
 * collection makes xUnit run these tests one after another with the other tests in that
 * collection.
 */
using OBMENIA.Api.Mcp.Tools;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Tests.Audio;

namespace OBMENIA.Tests.Media;

[Collection(nameof(AudioRig))]
public class MediaLibraryTests
{
    [Fact]
    public async Task Scan_imports_wavs_with_duration_channels_and_file_name_titles()
    {
        using var bed = new MediaTestBed();
        var morning = bed.WriteWav("music/Morning Song.wav", channels: 2, seconds: 1.5);
        // The stats assertion expects one file, so this file with a .txt name must be skipped even
        // though it is written through WriteWav.
        bed.WriteWav("music/notes.txt", 1, 0);

        var added = await bed.Library.AddFolderAsync(Path.Combine(bed.Root, "music"), recursive: true, watchEnabled: false);
        await bed.Library.ScanFolderAsync(added.Folder!.Id);

        Assert.Equal(AddFolderOutcome.Added, added.Outcome);
        var file = await bed.Library.GetFileByPathAsync(morning);
        Assert.NotNull(file);
        // The title comes from the file name without its extension, and the codec is reported in
        // upper case.
        Assert.Equal(("Morning Song", 2, "WAV"), (file.Title, file.Channels, file.Codec));
        // The precision argument of 2 compares the duration to two decimal places, which allows
        // for rounding in the probed length.
        Assert.Equal(1.5, file.DurationSeconds, 2);
        Assert.Equal(1, (await bed.Library.GetStatsAsync()).TotalFiles);
    }

    [Fact]
    public async Task Adding_the_same_folder_again_reports_it_exists_and_a_subfolder_is_covered()
    {
        using var bed = new MediaTestBed();
        Directory.CreateDirectory(Path.Combine(bed.Root, "music", "sub"));
        var first = await bed.Library.AddFolderAsync(Path.Combine(bed.Root, "music"), true, false);

        // The "sub/.." segment and the trailing slash resolve to the music folder, so the library
        // must normalize paths before comparing them and then return the existing folder's id.
        var again = await bed.Library.AddFolderAsync(Path.Combine(bed.Root, "music", "sub", "..") + "/", true, false);
        // The sub folder lies inside a folder that was added recursively, so it is reported as
        // covered and no second folder is stored.
        var sub = await bed.Library.AddFolderAsync(Path.Combine(bed.Root, "music", "sub"), true, false);

        Assert.Equal((AddFolderOutcome.AlreadyExists, first.Folder!.Id), (again.Outcome, again.Folder!.Id));
        Assert.Equal(AddFolderOutcome.CoveredByParent, sub.Outcome);
        Assert.Single(await bed.Library.GetFoldersAsync());
    }

    [Fact]
    public async Task Search_finds_titles_by_word_prefix_and_a_removed_file_disappears_on_rescan()
    {
        using var bed = new MediaTestBed();
        bed.WriteWav("music/Kalimba Dreams.wav", 1, 0.5);
        var gone = bed.WriteWav("music/Ocean Waves.wav", 1, 0.5);
        var folder = (await bed.Library.AddFolderAsync(Path.Combine(bed.Root, "music"), true, false)).Folder!;
        await bed.Library.ScanFolderAsync(folder.Id);

        // The lower-case "kalim" matching "Kalimba Dreams" shows that the search matches word
        // prefixes without regard to case.
        var hits = await bed.Library.SearchFilesAsync(new LibrarySearchFilter { Query = "kalim" });
        Assert.Equal(["Kalimba Dreams"], hits.Select(f => f.Title));
        Assert.Equal(2, await bed.Library.CountFilesAsync(new LibrarySearchFilter()));

        File.Delete(gone);
        // The rescan has to notice the deleted file and drop it, so it no longer appears in search
        // results or counts.
        await bed.Library.ScanAllAsync();

        Assert.Empty(await bed.Library.SearchFilesAsync(new LibrarySearchFilter { Query = "ocean" }));
        Assert.Equal(1, await bed.Library.CountFilesAsync(new LibrarySearchFilter()));
    }

    [Fact]
    public async Task Library_tool_filters_narrow_a_whole_or_query_and_take_punctuated_values()
    {
        using var bed = new MediaTestBed();
        // The row is written straight to the database, so no file exists on disk and no scan is
        // needed.
        await bed.Db.UpsertMediaFileAsync(new MediaFile { Path = "/music/quokka.mp3", Title = "Quokka Song", Artist = "AC-DC", Genre = "Rock" });

        // The OR query alone would match the quokka row, so an empty result shows the Jazz genre
        // filter narrows the whole OR expression.
        var orQuery = await LibraryTools.SearchLibrary(bed.Library, query: "quokka OR wombat", genre: "Jazz");
        // The hyphen in "AC-DC" must be taken as a plain filter value for the single row to be
        // found.
        var punctuated = await LibraryTools.SearchLibrary(bed.Library, query: "quokka", artist: "AC-DC");

        Assert.StartsWith("No files found", orQuery);
        Assert.StartsWith("Found 1 file(s):", punctuated);
    }

    [Fact]
    public async Task Folder_watcher_imports_a_new_file_and_publishes_a_library_update()
    {
        using var bed = new MediaTestBed();
        Directory.CreateDirectory(Path.Combine(bed.Root, "watched"));
        await bed.Library.AddFolderAsync(Path.Combine(bed.Root, "watched"), true, watchEnabled: true);

        var path = bed.WriteWav("watched/Arrival.wav", 2, 1);

        // No scan is called, so the file can only arrive through the watcher; polling up to 100
        // times at 100 ms allows about ten seconds.
        for (int i = 0; i < 100 && await bed.Library.GetFileByPathAsync(path) is null; i++)
            await Task.Delay(100);
        var file = await bed.Library.GetFileByPathAsync(path);
        Assert.Equal(("Arrival", 2), (file?.Title, file?.Channels));
        // The update event may be raised after the row is stored, so this waits up to about five
        // more seconds for it.
        for (int i = 0; i < 50 && bed.Events.Count == 0; i++)
            await Task.Delay(100);
        Assert.Contains(bed.Events, e => e is OBMENIA.Core.Events.LibraryUpdatedEvent);
    }
}
