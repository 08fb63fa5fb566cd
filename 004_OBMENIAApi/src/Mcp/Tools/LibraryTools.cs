using System.ComponentModel;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using OBMENIA.Core.Abstractions;
using ModelContextProtocol.Server;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// MCP tools for searching the media library.
/// </summary>
[McpServerToolType]
public sealed class LibraryTools
{
    /// <summary>
    /// Searches the OBMENIA media library for audio files. Returns matching files with metadata.
    /// </summary>
    [McpServerTool(Name = "search_library", Title = "Search Media Library", ReadOnly = true, Idempotent = true, Destructive = false), Description("Searches the OBMENIA media library for audio files. Returns matching files with metadata (title, artist, album, duration). The library is indexed with SQLite FTS5: words are matched on token boundaries (use `word*` for prefix matching). The `query` parameter accepts full FTS5 syntax — supports AND, OR, NOT, parentheses, quoted phrases, and field-scoped terms (artist:pink, title:wall). Use the file paths from results to add tracks to playlists with manage_tracks.")]
    [Authorize(Policy = "McpViewer")]
    public static async Task<string> SearchLibrary(
        IMediaLibrary mediaLibrary,
        [Description("FTS5 query string. Examples: 'pink', 'artist:pink AND title:wall', '\"pink floyd\"', 'NOT title:remix'. Leave empty to browse all files.")] string? query = null,
        [Description("Convenience filter by artist name. Combined with `query` as an additional AND constraint.")] string? artist = null,
        [Description("Convenience filter by album name. Combined with `query` as an additional AND constraint.")] string? album = null,
        [Description("Convenience filter by genre. Combined with `query` as an additional AND constraint.")] string? genre = null,
        [Description("Maximum results to return (default: 50, max: 200).")] int limit = 50)
    {
        // Out-of-range limits are pulled into 1–200 rather than rejected, so 0 or -5 returns one
        // file and 500 returns 200.
        limit = Math.Clamp(limit, 1, 200);

        var ftsQuery = ComposeFtsQuery(query, artist, album, genre);

        var filter = new LibrarySearchFilter { Query = ftsQuery };
        var files = await mediaLibrary.SearchFilesAsync(filter, offset: 0, limit: limit);

        // Stats are fetched only when nothing matched, so the reply can tell an empty library from
        // a query with no hits.
        if (files.Count == 0)
        {
            var stats = await mediaLibrary.GetStatsAsync();
            return stats.TotalFiles == 0
                ? "Media library is empty. Add library folders in the OBMENIA UI first, then scan."
                : $"No files found matching your search. Library contains {stats.TotalFiles} files total.";
        }

        // Total count (un-paged) so the user can see when the result set is larger than the cap.
        var total = await mediaLibrary.CountFilesAsync(filter);

        var sb = new StringBuilder();
        // With 340 matches and limit 50 this prints "Found 340 file(s), showing first 50:". The
        // suffix appears only when the total exceeds the cap.
        sb.AppendLine($"Found {total} file(s){(total > limit ? $", showing first {limit}" : "")}:");
        sb.AppendLine();

        foreach (var file in files)
        {
            sb.AppendLine($"  Title:    {file.Title}");
            if (!string.IsNullOrEmpty(file.Artist))
                sb.AppendLine($"  Artist:   {file.Artist}");
            if (!string.IsNullOrEmpty(file.Album))
                sb.AppendLine($"  Album:    {file.Album}");
            if (file.DurationSeconds > 0)
                sb.AppendLine($"  Duration: {TimeSpan.FromSeconds(file.DurationSeconds):mm\\:ss}");
            sb.AppendLine($"  Path:     {file.Path}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Composes an FTS5 query string from a free-form base query plus optional convenience
    /// filters (artist / album / genre). Field-scoped FTS5 syntax is preserved verbatim, with
    /// quote-escaping so values containing spaces still parse correctly. Returns <c>null</c>
    /// when nothing is set, so the caller browses the whole library.
    ///
    /// <para>Examples:
    /// <list type="bullet">
    ///   <item><description><c>Query="me, myself"</c> → <c>me, myself</c> (free text, AND across all tokens)</description></item>
    ///   <item><description><c>artist="pink floyd"</c> → <c>artist:"pink floyd"</c></description></item>
    ///   <item><description><c>Query="wall" + album="The Wall"</c> → <c>(wall) AND album:"The Wall"</c></description></item>
    /// </list>
    /// </para>
    /// </summary>
    private static string? ComposeFtsQuery(string? query, string? artist, string? album, string? genre)
    {
        // The free-form query is trimmed but otherwise passed verbatim, so any FTS5 operators and
        // field scopes the caller wrote reach the index unchanged.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(query))
            parts.Add(query.Trim());

        AppendFieldTerm(parts, "artist", artist);
        AppendFieldTerm(parts, "album", album);
        AppendFieldTerm(parts, "genre", genre);

        // Parts are joined with AND, so every convenience filter narrows the result. A query
        // joined with filters is parenthesised, since AND binds tighter than OR in FTS5. No parts
        // gives null, which browses the whole library.
        if (parts.Count > 1 && !string.IsNullOrWhiteSpace(query))
            parts[0] = $"({parts[0]})";
        return parts.Count > 0 ? string.Join(" AND ", parts) : null;
    }

    private static void AppendFieldTerm(List<string> parts, string field, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        var trimmed = value.Trim();
        // A value holding any ASCII character that an FTS5 bareword may not (anything but letters,
        // digits and '_') becomes a quoted phrase with embedded quotes doubled, e.g. AC"DC →
        // artist:"AC""DC" and AC-DC → artist:"AC-DC". A plain word such as pink stays bare.
        var formatted = trimmed.Any(c => c < 128 && !char.IsAsciiLetterOrDigit(c) && c != '_')
            ? "\"" + trimmed.Replace("\"", "\"\"") + "\""
            : trimmed;
        parts.Add($"{field}:{formatted}");
    }
}
