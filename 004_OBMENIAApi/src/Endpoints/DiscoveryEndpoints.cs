using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services.Discovery;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Public, unauthenticated endpoints that mobile apps hit during the first
/// moments of setup to figure out who they are talking to. Lives outside the
/// API-key auth scheme on purpose — discovery has to work before the user
/// has a key to send.
/// </summary>
public static class DiscoveryEndpoints
{
    public static void MapDiscoveryEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/discovery").WithTags("Discovery");

        // Resolves to GET /api/discovery/info; the route name lets other code generate links to
        // it, and Produces documents the response shape in the OpenAPI output.
        group.MapGet("info", GetInfo)
            .WithName("GetDiscoveryInfo")
            .WithSummary("Describe this OBMENIA host for mobile-app discovery (no auth required)")
            .Produces<DiscoveryInfoResponse>();
    }

    /// <summary>
    /// The provider is injected per request, so every call builds fresh discovery info rather than
    /// returning a cached copy.
    /// </summary>
    private static Microsoft.AspNetCore.Http.HttpResults.Ok<DiscoveryInfoResponse> GetInfo(
        DiscoveryInfoProvider provider) =>
        Microsoft.AspNetCore.Http.TypedResults.Ok(provider.Build());
}
