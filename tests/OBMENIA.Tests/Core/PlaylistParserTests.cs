/*
 * Checks PlaylistParser's M3U and PLS readers and its M3U writer. The readers take the playlist
 * text as a string, plus a path that only gives the playlist name and the base for relative track
 * paths. The save test writes a real file and reads it back.
 */
using OBMENIA.Core.Utils;

namespace OBMENIA.Tests.Core;

public class PlaylistParserTests
{
    /// <summary>
    /// This folder is never created. Parsing only uses it to resolve relative track paths.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "lists");

    [Fact]
    public void M3U_reads_extinf_title_artist_and_resolves_relative_paths()
    {
        // The content mixes a header, an EXTINF line, a relative path, a comment, a URL and a
        // blank line. Only the relative path and the URL become tracks.
        var content = "#EXTM3U\n#EXTINF:61,Band - Song\nmusic/a.wav\n# comment\nhttp://radio.example/live\n\n";
        var playlist = PlaylistParser.ParseM3U(Path.Combine(Dir, "mix.m3u"), content);

        // The playlist name is the file name without its extension.
        Assert.Equal("mix", playlist.Name);
        Assert.Equal(2, playlist.Tracks.Count);
        Assert.Equal(Path.GetFullPath(Path.Combine(Dir, "music/a.wav")), playlist.Tracks[0].Path);
        Assert.Equal(("Band", "Song"), (playlist.Tracks[0].Artist, playlist.Tracks[0].Title));
        // The 61 in the EXTINF line is read as the duration in seconds. "Band - Song" splits into
        // artist and title.
        Assert.Equal(61, playlist.Tracks[0].Duration.TotalSeconds);
        Assert.Equal("http://radio.example/live", playlist.Tracks[1].Path);
        // A URL with no EXTINF line takes its title from the last segment of its path.
        Assert.Equal("live", playlist.Tracks[1].Title);
    }

    [Fact]
    public void PLS_orders_entries_by_index_and_skips_bad_lines_and_entries_without_file()
    {
        // File2 comes before File1, entry 3 has a title but no file, and one line is not a
        // key=value pair.
        var content = "[playlist]\nFile2=b.wav\nTitle2=Second\nLength2=30\nnot a pair\nTitle3=No file\nFile1=a.wav\nNumberOfEntries=3\n";
        var playlist = PlaylistParser.ParsePLS(Path.Combine(Dir, "x.pls"), content);

        // Entries are ordered by index, not by line order, and the entry without a file is
        // dropped. Entry 1 has no Title, so its title comes from the file name "a".
        Assert.Equal(["a", "Second"], playlist.Tracks.Select(t => t.Title));
        Assert.Equal(30, playlist.Tracks[1].Duration.TotalSeconds);
    }

    [Fact]
    public void Saved_m3u_parses_back_to_the_same_tracks()
    {
        // A real folder is needed here, because SaveAsM3U writes a file that ParsePlaylist then
        // reads back from disk.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var source = PlaylistParser.ParseM3U(Path.Combine(dir, "p.m3u"), "#EXTINF:5,A - One\none.wav\ntwo.wav\n");
        var file = Path.Combine(dir, "out.m3u");

        PlaylistParser.SaveAsM3U(source, file);
        var back = PlaylistParser.ParsePlaylist(file);

        // Paths must survive the round trip in order, and the EXTINF title of the first track must
        // be kept.
        Assert.Equal(source.Tracks.Select(t => t.Path), back.Tracks.Select(t => t.Path));
        Assert.Equal("One", back.Tracks[0].Title);
    }
}
