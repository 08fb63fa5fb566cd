/*
 * Exposes HTTP endpoints for managing stored SoundMachine accounts and for browsing each account's
 * catalog (genres, stations, mixes, schedules). Account writes go through the account store and
 * the session manager: credentials are checked with the broker before they are saved, and a cached
 * session is reset after credentials change or an account is deleted. Browsing endpoints all run
 * through Browse, which applies the shared auth check, the availability check and the error
 * mapping. Account responses are built by ToResponse from one player list loaded per request, so
 * each account shows which SoundMachine players reference it.
 */
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using OBMENIA.SoundMachine.Accounts;
using OBMENIA.SoundMachine.Catalog;
using OBMENIA.SoundMachine.Session;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

namespace OBMENIA.Api.Endpoints;

/// <summary>SoundMachine account management and catalog browsing.</summary>
public static class SoundMachineEndpoints
{
    /// <summary>
    /// Copied into every account response as MaxPlayers so clients can show the limit.
    /// </summary>
    private const int MaxPlayersPerAccount = 10;

    public static void MapSoundMachineEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes with {id:guid} only match when the segment parses as a GUID, so other values
        // never reach these handlers.
        RouteGroupBuilder group = app.MapGroup("/api/soundmachine").WithTags("SoundMachine");

        group.MapGet("accounts", ListAccounts)
            .WithName("ListSoundMachineAccounts")
            .WithSummary("List SoundMachine accounts (passwords are never returned)")
            .Produces<SoundMachineAccountResponse[]>(200);

        group.MapPost("accounts", CreateAccount)
            .WithName("CreateSoundMachineAccount")
            .WithSummary("Add a SoundMachine account (credentials are verified first)")
            .Produces<SoundMachineAccountResponse>(201)
            .Produces(400)
            .Produces(403);

        group.MapPut("accounts/{id:guid}", UpdateAccount)
            .WithName("UpdateSoundMachineAccount")
            .WithSummary("Update a SoundMachine account")
            .Produces(204)
            .Produces(400)
            .Produces(403)
            .Produces(404);

        group.MapDelete("accounts/{id:guid}", DeleteAccount)
            .WithName("DeleteSoundMachineAccount")
            .WithSummary("Delete a SoundMachine account (must not be used by a player)")
            .Produces(204)
            .Produces(403)
            .Produces(404)
            .Produces(409);

        group.MapGet("accounts/{id:guid}/genres", GetGenres)
            .WithName("GetSoundMachineGenres")
            .Produces<SoundMachineGenreResponse[]>(200)
            .Produces(400);

        group.MapGet("accounts/{id:guid}/genres/{genreId}/stations", GetGenreStations)
            .WithName("GetSoundMachineGenreStations")
            .Produces<SoundMachineStationResponse[]>(200)
            .Produces(400);

        group.MapGet("accounts/{id:guid}/stations/mine", GetMyStations)
            .WithName("GetSoundMachineMyStations")
            .Produces<SoundMachineStationResponse[]>(200)
            .Produces(400);

        group.MapPost("accounts/{id:guid}/stations/search", SearchStations)
            .WithName("SearchSoundMachineStations")
            .Produces<SoundMachineStationResponse[]>(200)
            .Produces(400);

        group.MapGet("accounts/{id:guid}/mixes", GetMixes)
            .WithName("GetSoundMachineMixes")
            .WithSummary("List the account's SoundMachine mixes")
            .Produces<SoundMachineSourceResponse[]>(200)
            .Produces(400);

        group.MapGet("accounts/{id:guid}/schedules", GetSchedules)
            .WithName("GetSoundMachineSchedules")
            .WithSummary("List the account's SoundMachine weekly schedules")
            .Produces<SoundMachineSourceResponse[]>(200)
            .Produces(400);
    }

    /// <summary>
    /// Any authenticated caller may list accounts; admin rights are checked only by the write
    /// endpoints.
    /// </summary>
    internal static async Task<Results<Ok<SoundMachineAccountResponse[]>, UnauthorizedHttpResult>> ListAccounts(
        AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] ISmAccountStore? store, IPlayerManager playerManager)
    {
        // A true result from RequireAuth means the request is rejected, and the same pattern
        // applies to RequireAdmin below.
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        // Without a registered store the list is simply empty rather than an error, so clients on
        // platforms without SoundMachine still get 200.
        if (store is null) return TypedResults.Ok(Array.Empty<SoundMachineAccountResponse>());

        // Players are loaded once and passed to every ToResponse call, which filters them in
        // memory instead of querying per account.
        IReadOnlyList<Player> players = await playerManager.GetAllAsync(CancellationToken.None);
        IReadOnlyList<SmAccount> accounts = await store.ListAsync(CancellationToken.None);
        return TypedResults.Ok(accounts
            .OrderBy(a => a.DisplayName)
            .Select(a => ToResponse(a, players))
            .ToArray());
    }

    /// <summary>
    /// Checks run in a fixed order: authentication, admin, service availability, license, required
    /// fields, duplicate username, then broker verification, so nothing is stored unless every
    /// check passes.
    /// </summary>
    private static async Task<Results<Created<SoundMachineAccountResponse>, BadRequest<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> CreateAccount(
        CreateSoundMachineAccountRequest request, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] ISmAccountStore? store, [Microsoft.AspNetCore.Mvc.FromServices] SmSessionManager? sessions,
        LicenseManager licenseManager, IPlayerManager playerManager, CancellationToken cancellationToken)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);
        if (store is null || sessions is null) return TypedResults.BadRequest("SoundMachine is not available on this platform");
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.SoundMachine)) return TypedResults.StatusCode(403);
        // The username must contain non-whitespace characters, but the password only has to be
        // non-empty because it is stored untrimmed.
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
            return TypedResults.BadRequest("Username and password are required");

        string username = request.Username.Trim();
        IReadOnlyList<SmAccount> existing = await store.ListAsync(cancellationToken);
        // Duplicates are matched case-insensitively on the trimmed username, so adding "  Alice "
        // when "alice" exists returns 400.
        if (existing.Any(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase)))
            return TypedResults.BadRequest("This SoundMachine user is already added");

        // Verification happens before SaveAsync, so credentials the broker rejects are never
        // persisted.
        SmBrokerResult verify = await sessions.VerifyAsync(username, request.Password, cancellationToken);
        if (!verify.Success) return TypedResults.BadRequest(verify.ErrorMessage ?? "SoundMachine sign-in failed");

        SmAccount account = new()
        {
            Id = Guid.NewGuid(),
            DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? username : request.DisplayName.Trim(),
            Username = username,
            Password = request.Password,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        await store.SaveAsync(account, cancellationToken);

        IReadOnlyList<Player> players = await playerManager.GetAllAsync(cancellationToken);
        // The Location path matches the PUT and DELETE routes, and the response carries the
        // current player usage of the new account.
        return TypedResults.Created($"/api/soundmachine/accounts/{account.Id}", ToResponse(account, players));
    }

    /// <summary>
    /// Fields left blank in the request keep their stored values; only the display name can change
    /// without a broker check.
    /// </summary>
    internal static async Task<Results<NoContent, NotFound, BadRequest<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> UpdateAccount(
        Guid id, UpdateSoundMachineAccountRequest request, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] ISmAccountStore? store,
        [Microsoft.AspNetCore.Mvc.FromServices] SmSessionManager? sessions, CancellationToken cancellationToken)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);
        // Here a missing service yields 404, whereas CreateAccount answers 400 in the same
        // situation.
        if (store is null || sessions is null) return TypedResults.NotFound();

        SmAccount? account = await store.GetAsync(id, cancellationToken);
        if (account is null) return TypedResults.NotFound();

        string newUsername = string.IsNullOrWhiteSpace(request.Username) ? account.Username : request.Username.Trim();
        IReadOnlyList<SmAccount> existing = await store.ListAsync(cancellationToken);
        // The account being updated is excluded from the duplicate check, so keeping or re-casing
        // its own username does not conflict with itself.
        if (existing.Any(a => a.Id != id && string.Equals(a.Username, newUsername, StringComparison.OrdinalIgnoreCase)))
            return TypedResults.BadRequest("This SoundMachine user is already added");

        // IsNullOrEmpty rather than IsNullOrWhiteSpace, so a whitespace-only password is treated
        // as a new password.
        string newPassword = string.IsNullOrEmpty(request.Password) ? account.Password : request.Password;
        // Ordinal comparison: changing only the case, for example "Alice" to "alice", counts as a
        // change and triggers verification and a session reset.
        bool credentialsChanged = newUsername != account.Username || newPassword != account.Password;
        if (credentialsChanged)
        {
            SmBrokerResult verify = await sessions.VerifyAsync(newUsername, newPassword, cancellationToken);
            // The entity is mutated only after this check, so a failed verification leaves the
            // stored account untouched.
            if (!verify.Success) return TypedResults.BadRequest(verify.ErrorMessage ?? "SoundMachine sign-in failed");
        }

        account.Username = newUsername;
        account.Password = newPassword;
        if (!string.IsNullOrWhiteSpace(request.DisplayName)) account.DisplayName = request.DisplayName.Trim();
        await store.SaveAsync(account, cancellationToken);

        // Changed credentials need a fresh broker session.
        if (credentialsChanged) sessions.Reset(id);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Only the store is required; a missing session manager is tolerated through the
    /// null-conditional reset.
    /// </summary>
    internal static async Task<Results<NoContent, NotFound, Conflict<string>, StatusCodeHttpResult, UnauthorizedHttpResult>> DeleteAccount(
        Guid id, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] ISmAccountStore? store, [Microsoft.AspNetCore.Mvc.FromServices] SmSessionManager? sessions,
        IPlayerManager playerManager, CancellationToken cancellationToken)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (authContext.RequireAdmin()) return TypedResults.StatusCode(403);
        if (store is null) return TypedResults.NotFound();

        IReadOnlyList<Player> players = await playerManager.GetAllAsync(cancellationToken);
        // Deletion is refused with 409 while PlayersOn reports any player for this account,
        // keeping players from pointing at a removed account.
        if (SoundMachinePlayerRules.PlayersOn(id, players, null) > 0)
            return TypedResults.Conflict("This account is used by players. Delete them or switch them to another account first.");

        // DeleteAsync returning false, for an unknown id, maps to 404.
        if (!await store.DeleteAsync(id, cancellationToken)) return TypedResults.NotFound();

        // The session is reset only after a successful delete.
        sessions?.Reset(id);
        return TypedResults.NoContent();
    }

    private static Task<Results<Ok<SoundMachineGenreResponse[]>, BadRequest<string>, UnauthorizedHttpResult>> GetGenres(
        Guid id, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] SoundMachineCatalog? catalog, CancellationToken cancellationToken) =>
        Browse(authContext, catalog, async c =>
        {
            // Genres are mapped to id and name only.
            IReadOnlyList<SmGenre> genres = await c.GetGenresAsync(id, cancellationToken);
            return genres.Select(g => new SoundMachineGenreResponse { Id = g.Id, Name = g.Name }).ToArray();
        });

    private static Task<Results<Ok<SoundMachineStationResponse[]>, BadRequest<string>, UnauthorizedHttpResult>> GetGenreStations(
        Guid id, string genreId, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] SoundMachineCatalog? catalog, CancellationToken cancellationToken) =>
        Browse(authContext, catalog, async c => ToStations(await c.GetGenreStationsAsync(id, genreId, cancellationToken)));

    private static Task<Results<Ok<SoundMachineStationResponse[]>, BadRequest<string>, UnauthorizedHttpResult>> GetMyStations(
        Guid id, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] SoundMachineCatalog? catalog, CancellationToken cancellationToken) =>
        Browse(authContext, catalog, async c => ToStations(await c.GetMyStationsAsync(id, cancellationToken)));

    private static Task<Results<Ok<SoundMachineStationResponse[]>, BadRequest<string>, UnauthorizedHttpResult>> SearchStations(
        Guid id, SoundMachineSearchRequest request, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] SoundMachineCatalog? catalog, CancellationToken cancellationToken) =>
        Browse(authContext, catalog, async c => string.IsNullOrWhiteSpace(request.Query)
            ? Array.Empty<SoundMachineStationResponse>()
            : ToStations(await c.SearchStationsAsync(id, request.Query, cancellationToken)));

    internal static Task<Results<Ok<SoundMachineSourceResponse[]>, BadRequest<string>, UnauthorizedHttpResult>> GetMixes(
        Guid id, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] SoundMachineCatalog? catalog, CancellationToken cancellationToken) =>
        Browse(authContext, catalog, async c => ToSources(await c.GetMixesAsync(id, cancellationToken)));

    internal static Task<Results<Ok<SoundMachineSourceResponse[]>, BadRequest<string>, UnauthorizedHttpResult>> GetSchedules(
        Guid id, AuthContext authContext, [Microsoft.AspNetCore.Mvc.FromServices] SoundMachineCatalog? catalog, CancellationToken cancellationToken) =>
        Browse(authContext, catalog, async c => ToSources(await c.GetSchedulesAsync(id, cancellationToken)));

    /// <summary>
    /// Shared wrapper for every catalog endpoint: it requires authentication but not admin, returns
    /// 400 when no catalog is registered, and turns a SoundMachineException into 400 with its
    /// message; other exceptions are not caught and propagate.
    /// </summary>
    private static async Task<Results<Ok<T>, BadRequest<string>, UnauthorizedHttpResult>> Browse<T>(
        AuthContext authContext, SoundMachineCatalog? catalog, Func<SoundMachineCatalog, Task<T>> query)
    {
        if (authContext.RequireAuth()) return TypedResults.Unauthorized();
        if (catalog is null) return TypedResults.BadRequest("SoundMachine is not available on this platform");

        try
        {
            T result = await query(catalog);
            return TypedResults.Ok(result);
        }
        catch (SoundMachineException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Station fields are copied one to one, with the order kept from the catalog.
    /// </summary>
    private static SoundMachineStationResponse[] ToStations(IEnumerable<SmStation> stations) =>
        stations.Select(s => new SoundMachineStationResponse
        {
            Id = s.Id,
            Name = s.Name,
            Description = s.Description,
            ArtworkUrl = s.ArtworkUrl,
        }).ToArray();

    private static SoundMachineSourceResponse[] ToSources(IEnumerable<SmSource> sources) =>
        sources.Select(s => new SoundMachineSourceResponse { Id = s.Id, Name = s.Name }).ToArray();

    /// <summary>
    /// Builds the public account view without the password; the player lists come from the players
    /// passed in.
    /// </summary>
    private static SoundMachineAccountResponse ToResponse(SmAccount a, IEnumerable<Player> players)
    {
        // Only players of type SoundMachine that reference this account count, sorted by name
        // ignoring case under the current culture.
        List<Player> using_ = players
            .Where(p => p.Type == SourceType.SoundMachine && p.SoundMachineAccountId == a.Id)
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new SoundMachineAccountResponse
        {
            Id = a.Id,
            DisplayName = a.DisplayName,
            Username = a.Username,
            PlayerCount = using_.Count,
            PlayerIds = using_.Select(p => p.Id).ToArray(),
            PlayerNames = using_.Select(p => p.Name).ToArray(),
            MaxPlayers = MaxPlayersPerAccount,
        };
    }
}
