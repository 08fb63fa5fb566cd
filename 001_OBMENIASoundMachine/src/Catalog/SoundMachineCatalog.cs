/*
 * Lists an account's genres, stations, mixes and schedules by making signed GET calls through that
 * account's session and turning each JSON array answer into records. Every public method builds a
 * path, escaping any caller text, and funnels into GetListAsync. GetListAsync makes the call and
 * turns a refusal into SoundMachineException. The typed helpers then map each object's id and
 * name, plus description and artwork for stations.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.SoundMachine.Api;
using OBMENIA.SoundMachine.Session;

namespace OBMENIA.SoundMachine.Catalog;

/// <summary>
/// Browses an account's SoundMachine catalog through the account's shared session. A refusal is
/// thrown as <see cref="SoundMachineException"/>. The catalog routes and their field names are not
/// in the tree (guess): each answers a JSON array of objects with id, name, description, artwork_url.
/// </summary>
public sealed class SoundMachineCatalog
{
    /// <summary>
    /// The field holds no session itself: Get(accountId) is called on every request, so each call
    /// uses whatever session the manager holds for that account at that moment.
    /// </summary>
    private readonly SmSessionManager _sessions;

    public SoundMachineCatalog(SmSessionManager sessions)
    {
        _sessions = sessions;
    }

    public async Task<IReadOnlyList<SmGenre>> GetGenresAsync(Guid accountId, CancellationToken cancellationToken) =>
        [.. (await GetListAsync(accountId, "/genres", cancellationToken)).Select(o => new SmGenre(Id(o), Name(o)))];

    /// <summary>
    /// The genre id is escaped so it stays one path segment; for example "a/b" is sent as "a%2Fb".
    /// </summary>
    public Task<IReadOnlyList<SmStation>> GetGenreStationsAsync(Guid accountId, string genreId, CancellationToken cancellationToken) =>
        GetStationsAsync(accountId, $"/genres/{Uri.EscapeDataString(genreId)}/stations", cancellationToken);

    public Task<IReadOnlyList<SmStation>> GetMyStationsAsync(Guid accountId, CancellationToken cancellationToken) =>
        GetStationsAsync(accountId, "/stations/mine", cancellationToken);

    /// <summary>
    /// The query is escaped as a single query value; for example "rock &amp; roll" becomes
    /// "rock%20%26%20roll", so the ampersand cannot start a new parameter.
    /// </summary>
    public Task<IReadOnlyList<SmStation>> SearchStationsAsync(Guid accountId, string query, CancellationToken cancellationToken) =>
        GetStationsAsync(accountId, "/stations/search?q=" + Uri.EscapeDataString(query), cancellationToken);

    public Task<IReadOnlyList<SmSource>> GetMixesAsync(Guid accountId, CancellationToken cancellationToken) =>
        GetSourcesAsync(accountId, "/mixes", cancellationToken);

    public Task<IReadOnlyList<SmSource>> GetSchedulesAsync(Guid accountId, CancellationToken cancellationToken) =>
        GetSourcesAsync(accountId, "/schedules", cancellationToken);

    /// <summary>
    /// The spread builds the list before returning, so the JSON is read once here. A missing
    /// description or artwork becomes null, unlike id and name.
    /// </summary>
    private async Task<IReadOnlyList<SmStation>> GetStationsAsync(Guid accountId, string path, CancellationToken cancellationToken) =>
        [.. (await GetListAsync(accountId, path, cancellationToken)).Select(o =>
            new SmStation(Id(o), Name(o), SmParser.Text(o["description"]), SmParser.Text(o["artwork_url"])))];

    private async Task<IReadOnlyList<SmSource>> GetSourcesAsync(Guid accountId, string path, CancellationToken cancellationToken) =>
        [.. (await GetListAsync(accountId, path, cancellationToken)).Select(o => new SmSource(Id(o), Name(o)))];

    private async Task<IEnumerable<JsonObject>> GetListAsync(Guid accountId, string path, CancellationToken cancellationToken)
    {
        // CallAsync signs in on demand and throws for a blocked account or an outage.
        SmResult result = await _sessions.Get(accountId).CallAsync(HttpMethod.Get, path, null, cancellationToken);
        // The server's message is used first. Otherwise the message names the path and the error
        // code or HTTP status; for example, status 503 with no code gives "SoundMachine /mixes
        // failed (503)".
        if (!result.IsOk)
            throw new SoundMachineException(SoundMachineSessionState.Error, result.ErrorMessage
                ?? $"SoundMachine {path} failed ({result.ErrorCode ?? result.Status.ToString(CultureInfo.InvariantCulture)})");

        // An answer that is not an array gives an empty list rather than an error, and array
        // entries that are not objects are dropped.
        return result.Json is JsonArray items ? items.OfType<JsonObject>() : [];
    }

    /// <summary>
    /// A numeric id comes back as its digits, and a missing one as an empty string, so records
    /// never hold null ids or names.
    /// </summary>
    private static string Id(JsonObject item) => SmParser.Text(item["id"]) ?? string.Empty;

    private static string Name(JsonObject item) => SmParser.Text(item["name"]) ?? string.Empty;
}
