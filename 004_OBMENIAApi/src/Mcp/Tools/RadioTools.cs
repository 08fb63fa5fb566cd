/*
 * Queries the public radio-browser.info station search API and turns its JSON results into a
 * readable text list of station names, countries, bitrates and stream URLs. The tool clamps the
 * limit and picks a sort order. It then tries each host in Mirrors in turn with the same query and
 * stops at the first host that returns a non-empty array. Failures from any host are swallowed so
 * the next host is tried, and if none yields stations a single no-results message is returned.
 */
using System.ComponentModel;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;
using OBMENIA.Api.Serialization;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// MCP tools for searching internet radio stations via radio-browser.info.
/// </summary>
[McpServerToolType]
public sealed class RadioTools
{
    /// <summary>
    /// Requests are clamped to between 1 and MaxLimit, so 0 becomes 1 and 100 becomes 30;
    /// DefaultLimit is the parameter's default.
    /// </summary>
    private const int MaxLimit = 30;
    private const int DefaultLimit = 10;

    /// <summary>
    /// Hosts are tried in array order, so the first entry is attempted on every call before the
    /// second.
    /// </summary>
    private static readonly string[] Mirrors =
    [
        "all.api.radio-browser.info",
        "de1.api.radio-browser.info",
    ];

    /// <summary>
    /// Searches the radio-browser.info directory for internet radio stations.
    /// </summary>
    [McpServerTool(Name = "search_radio_stations", Title = "Search Radio Stations", ReadOnly = true, Idempotent = true, Destructive = false), Description(
        "Searches the radio-browser.info directory for internet radio stations. " +
        "Returns station names and stream URLs. Use the stream URLs from results to add as tracks " +
        "to playlists with manage_tracks, then assign_playlist to the player, then control_playback " +
        "with 'play' to start playback. Supports searching by name, tag/genre (e.g. 'dance', 'rock', " +
        "'jazz', 'news', 'classical'), country, and language.")]
    [Authorize(Policy = "McpViewer")]
    public static async Task<string> SearchRadioStations(
        IHttpClientFactory httpClientFactory,
        [Description("Search by station name (e.g. 'BBC', 'SomaFM').")] string? name = null,
        [Description("Search by tag/genre (e.g. 'dance', 'pop', 'rock', 'jazz', 'classical', 'news', 'chillout', 'ambient', 'electronic', 'hiphop').")] string? tag = null,
        [Description("Search by country name (e.g. 'Germany', 'United States', 'France').")] string? country = null,
        [Description("Search by language (e.g. 'english', 'german', 'spanish').")] string? language = null,
        [Description("Sort results by: 'votes' (popularity, default), 'name', 'clickcount' (recent popularity), 'bitrate'.")] string? orderBy = null,
        [Description("Maximum results to return (default: 10, max: 30).")] int limit = DefaultLimit)
    {
        limit = Math.Clamp(limit, 1, MaxLimit);

        // No filters → use clickcount to show popular stations.
        var sort = orderBy?.Trim().ToLowerInvariant() ?? (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(tag) && string.IsNullOrWhiteSpace(country) && string.IsNullOrWhiteSpace(language) ? "clickcount" : "votes");

        // Try mirrors in order until one responds with results.
        RadioBrowserStationDto[]? stations = null;

        // An explicit orderBy wins after trimming and lowercasing. Otherwise, setting any one of
        // the four filters gives 'votes', and setting none gives 'clickcount'.
        foreach (var mirror in Mirrors)
        {
            try
            {
                var http = httpClientFactory.CreateClient();

                // Only non-blank filters are added, each percent-encoded with
                // Uri.EscapeDataString, so 'United States' is sent as 'United%20States'. The limit
                // and order parameters are appended every time.
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(name)) parts.Add("name=" + Uri.EscapeDataString(name));
                if (!string.IsNullOrWhiteSpace(tag)) parts.Add("tag=" + Uri.EscapeDataString(tag));
                if (!string.IsNullOrWhiteSpace(country)) parts.Add("country=" + Uri.EscapeDataString(country));
                if (!string.IsNullOrWhiteSpace(language)) parts.Add("language=" + Uri.EscapeDataString(language));
                parts.Add("limit=" + limit.ToString());
                parts.Add("order=" + sort);

                var query = "?" + string.Join("&", parts);
                var url = $"https://{mirror}/json/stations/search{query}";

                // A host that answers with an empty array does not end the loop, and the next host
                // is asked. Once every host has been tried, stations is null or empty unless one
                // of them returned results.
                stations = await http.GetFromJsonAsync<RadioBrowserStationDto[]>(url);
                if (stations is { Length: > 0 })
                {
                    break;
                }
            }
            catch
            {
                // Try next mirror.
                continue;
            }
        }

        // This pattern covers both null, when no host returned a body, and an empty array.
        if (stations is not { Length: > 0 })
            return "No radio stations found matching your search. Try different search terms.";

        var sb = new StringBuilder();
        sb.AppendLine($"Found {stations.Length} station(s):");
        sb.AppendLine();

        foreach (var station in stations)
        {
            // Each station gets one header line, with the country and bitrate appended only when
            // present, followed by its stream URL line.
            sb.Append($"- {station.name}");
            if (!string.IsNullOrEmpty(station.country))
                sb.Append($" | {station.country}");
            if (station.bitrate > 0)
                sb.Append($" | {station.bitrate} kbps");
            sb.AppendLine();
            sb.AppendLine($"  Stream:  {station.url}");
            // A favicon that is missing, empty or the literal text 'null' is left out of the
            // entry.
            if (!string.IsNullOrEmpty(station.favicon) && station.favicon != "null")
                sb.AppendLine($"  Favicon: {station.favicon}");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
