/*
 * Reads M3U and PLS playlist text into a Playlist of Track objects, and writes a playlist back out
 * in either format. ParsePlaylist reads the whole file and picks a parser by its lowercased
 * extension. Both parsers name the playlist after the file. They keep well-formed absolute URIs as
 * they are, turn other entries into full paths under the playlist file's directory, and give each
 * track a new random Guid. The save methods write only path, title and whole-second durations, so
 * track ids change on every round trip.
 */
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using System.Globalization;

namespace OBMENIA.Core.Utils;

/// <summary>
/// Utility for parsing playlist files (M3U, M3U8, PLS).
/// </summary>
public static class PlaylistParser
{
    /// <summary>
    /// Parses an M3U playlist file.
    /// </summary>
    /// <param name="filePath">Path to the M3U file.</param>
    /// <param name="content">Content of the M3U file.</param>
    /// <returns>Parsed playlist instance.</returns>
    public static Playlist ParseM3U(string filePath, string content)
    {
        var playlist = new Playlist
        {
            Name = Path.GetFileNameWithoutExtension(filePath)
        };

        // Splitting on '\n' with TrimEntries also strips the '\r' of Windows line endings, and
        // lines that are empty after trimming are dropped here.
        var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Metadata from #EXTINF lines is held here until the next path line uses it; a later
        // #EXTINF before that path only overwrites the fields it supplies.
        string? currentTitle = null;
        string? currentArtist = null;
        double currentDuration = 0;

        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // The slice skips the 8-character "#EXTINF:" prefix, and splitting into at most
                // two parts keeps commas inside the title, e.g. "215,Artist - Song, Live" gives
                // "215" and "Artist - Song, Live".
                var parts = line[8..].Split(',', 2);
                if (parts.Length > 0)
                {
                    // A duration that fails to parse or is zero or negative, such as the -1 that
                    // SaveAsM3U writes for an unknown length, leaves the current duration at 0.
                    if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) && duration > 0)
                    {
                        currentDuration = duration;
                    }

                    if (parts.Length > 1)
                    {
                        var titlePart = parts[1].Trim();
                        var dashIndex = titlePart.IndexOf(" - ");
                        // Only the first " - " splits the text, so "A - B - C" gives artist "A"
                        // and title "B - C".
                        if (dashIndex > 0)
                        {
                            currentArtist = titlePart[..dashIndex].Trim();
                            currentTitle = titlePart[(dashIndex + 3)..].Trim();
                        }
                        else
                        {
                            currentTitle = titlePart;
                        }
                    }
                }

                continue;
            }

            // Any other line that starts with '#', such as the #EXTM3U header, is skipped.
            if (line.StartsWith("#"))
            {
                continue;
            }

            var trackPath = line;
            // Absolute URIs such as http streams stay as written; anything else is joined to the
            // playlist's directory and normalised, e.g. "../a.mp3" in "/lists/x.m3u" becomes
            // "/a.mp3".
            if (!Uri.IsWellFormedUriString(trackPath, UriKind.Absolute))
            {
                trackPath = Path.Combine(directory, trackPath);
                trackPath = Path.GetFullPath(trackPath);
            }

            // With no #EXTINF title, the file name without its extension becomes the title.
            var track = new Track(Guid.NewGuid(), trackPath, currentTitle ?? Path.GetFileNameWithoutExtension(trackPath))
            {
                Artist = currentArtist ?? string.Empty,
                Duration = new Duration(currentDuration)
            };

            playlist.Tracks.Add(track);

            // The reset ties metadata to exactly one path line, so it never carries over to the
            // next track.
            currentTitle = null;
            currentArtist = null;
            currentDuration = 0;
        }

        return playlist;
    }

    /// <summary>
    /// Parses a PLS playlist file.
    /// </summary>
    /// <param name="filePath">Path to the PLS file.</param>
    /// <param name="content">Content of the PLS file.</param>
    /// <returns>Parsed playlist instance.</returns>
    public static Playlist ParsePLS(string filePath, string content)
    {
        var playlist = new Playlist
        {
            Name = Path.GetFileNameWithoutExtension(filePath)
        };

        var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;

        // Entries are keyed by their number because FileN, TitleN and LengthN can appear in any
        // order and far apart; each tuple is filled in as its keys arrive.
        var entries = new Dictionary<int, (string? file, string? title, int length)>();

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("[playlist]", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var eqIndex = line.IndexOf('=');
            if (eqIndex < 0)
            {
                continue;
            }

            var key = line[..eqIndex].Trim();
            var value = line[(eqIndex + 1)..].Trim();

            // The text after the prefix must be an integer, e.g. "File12" gives 12; keys such as
            // NumberOfEntries or Version match none of the three prefixes and are ignored.
            if (key.StartsWith("File", StringComparison.OrdinalIgnoreCase) && int.TryParse(key[4..], out var fileIndex))
            {
                if (!entries.ContainsKey(fileIndex))
                {
                    entries[fileIndex] = (null, null, 0);
                }
                // The tuple is a value type, so it is copied out, changed and stored back;
                // changing the copy alone would leave the dictionary unchanged.
                var entry = entries[fileIndex];
                entry.file = value;
                entries[fileIndex] = entry;
            }
            else if (key.StartsWith("Title", StringComparison.OrdinalIgnoreCase) && int.TryParse(key[5..], out var titleIndex))
            {
                if (!entries.ContainsKey(titleIndex))
                {
                    entries[titleIndex] = (null, null, 0);
                }
                var entry = entries[titleIndex];
                entry.title = value;
                entries[titleIndex] = entry;
            }
            else if (key.StartsWith("Length", StringComparison.OrdinalIgnoreCase) && int.TryParse(key[6..], out var lengthIndex))
            {
                if (!entries.ContainsKey(lengthIndex))
                {
                    entries[lengthIndex] = (null, null, 0);
                }
                var entry = entries[lengthIndex];
                // An unparsable length leaves 0, and both 0 and negative lengths such as -1 give
                // the track no duration further down.
                if (int.TryParse(value, out var length))
                {
                    entry.length = length;
                }
                entries[lengthIndex] = entry;
            }
        }

        // Tracks follow ascending entry numbers whatever the line order, and gaps such as File1
        // then File3 simply close up.
        foreach (var entry in entries.OrderBy(x => x.Key))
        {
            var (file, title, length) = entry.Value;

            // A number that has a title or length but no FileN produces no track.
            if (string.IsNullOrWhiteSpace(file))
            {
                continue;
            }

            var trackPath = file;
            if (!Uri.IsWellFormedUriString(trackPath, UriKind.Absolute))
            {
                trackPath = Path.Combine(directory, trackPath);
                trackPath = Path.GetFullPath(trackPath);
            }

            var track = new Track(Guid.NewGuid(), trackPath, title ?? Path.GetFileNameWithoutExtension(trackPath));
            if (length > 0)
            {
                track.Duration = new Duration(length);
            }

            playlist.Tracks.Add(track);
        }

        return playlist;
    }

    /// <summary>
    /// Parses a playlist file based on extension.
    /// </summary>
    /// <param name="filePath">Playlist file path.</param>
    /// <returns>Parsed playlist.</returns>
    /// <exception cref="NotSupportedException">Thrown when the playlist extension is unsupported.</exception>
    public static Playlist ParsePlaylist(string filePath)
    {
        // The file is read before the extension is checked, so a missing file raises its IO error
        // even when the extension is unsupported.
        var content = File.ReadAllText(filePath);
        // Lowercasing makes the match case-insensitive, e.g. ".M3U8" goes to ParseM3U.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        return extension switch
        {
            ".m3u" or ".m3u8" => ParseM3U(filePath, content),
            ".pls" => ParsePLS(filePath, content),
            _ => throw new NotSupportedException($"Playlist format '{extension}' is not supported. Supported formats: .m3u, .m3u8, .pls")
        };
    }

    /// <summary>
    /// Saves playlist to M3U file.
    /// </summary>
    /// <param name="playlist">Playlist to save.</param>
    /// <param name="filePath">Target M3U file path.</param>
    public static void SaveAsM3U(Playlist playlist, string filePath)
    {
        var lines = new List<string> { "#EXTM3U" };

        foreach (var track in playlist.Tracks)
        {
            // Fractional seconds are truncated, e.g. 215.9 is written as 215, and a zero duration
            // is written as -1, which ParseM3U reads back as no duration.
            var duration = track.Duration.TotalSeconds > 0 ? (int)track.Duration.TotalSeconds : -1;
            // Only the title is written, so an artist that ParseM3U split off is not saved.
            lines.Add($"#EXTINF:{duration},{track.Title}");
            lines.Add(track.Path);
        }

        // WriteAllLines creates the target or overwrites it completely.
        File.WriteAllLines(filePath, lines);
    }

    /// <summary>
    /// Saves playlist to PLS file.
    /// </summary>
    /// <param name="playlist">Playlist to save.</param>
    /// <param name="filePath">Target PLS file path.</param>
    public static void SaveAsPLS(Playlist playlist, string filePath)
    {
        var lines = new List<string> { "[playlist]" };

        for (var i = 0; i < playlist.Tracks.Count; i++)
        {
            var track = playlist.Tracks[i];
            // PLS entries are numbered from 1, so list index 0 becomes File1.
            var index = i + 1;

            lines.Add($"File{index}={track.Path}");
            lines.Add($"Title{index}={track.Title}");
            if (track.Duration.TotalSeconds > 0)
            {
                // Length is left out when the duration is not positive, and ParsePLS then sets no
                // duration.
                lines.Add($"Length{index}={(int)track.Duration.TotalSeconds}");
            }
        }

        // These trailer keys follow all entries, and ParsePLS ignores both of them.
        lines.Add($"NumberOfEntries={playlist.Tracks.Count}");
        lines.Add("Version=2");

        File.WriteAllLines(filePath, lines);
    }
}
