using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Tests.Jobs;

/// <summary>
/// The app's routes behind the licence gate: the endpoint Program maps for a method and path, run in its
/// own request scope after the app's AuthMiddleware (auth off: an admin), or with the caller a test signs in.
/// </summary>
internal static class Routes
{
    /// <summary>Runs the route; <paramref name="prepare"/> adds headers before the auth middleware reads them.</summary>
    public static async Task<(int Status, JsonElement Body)> CallAsync(IServiceProvider services, string method, string path,
        object? body = null, Action<HttpRequest>? prepare = null, Action<AuthContext>? caller = null)
    {
        var (context, handler, scope) = Request(services, method, path, body, caller);
        await using var _ = scope;
        prepare?.Invoke(context.Request);
        var response = new MemoryStream();
        context.Response.Body = response;
        await handler(context);
        var text = Encoding.UTF8.GetString(response.ToArray());
        return (context.Response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// A request ready to run: its context, its handler (the auth middleware then the endpoint, or the endpoint
    /// alone when <paramref name="caller"/> signs the caller in) and its scope, which the caller disposes.
    /// </summary>
    public static (HttpContext Context, RequestDelegate Handler, AsyncServiceScope Scope) Request(
        IServiceProvider services, string method, string path, object? body = null, Action<AuthContext>? caller = null)
    {
        var query = path.IndexOf('?');
        var (endpoint, values) = Match(services, method, query < 0 ? path : path[..query]);
        var scope = services.CreateAsyncScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Method = method;
        context.Request.Path = query < 0 ? path : path[..query];
        if (query >= 0) context.Request.QueryString = new QueryString(path[query..]);
        context.Request.RouteValues = values;
        context.SetEndpoint(endpoint);
        if (body is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web);
            context.Features.Set<IHttpRequestBodyDetectionFeature>(new HasBody());
            context.Request.ContentType = "application/json";
            context.Request.ContentLength = bytes.Length;
            context.Request.Body = new MemoryStream(bytes);
        }

        var auth = scope.ServiceProvider.GetRequiredService<AuthContext>();
        if (caller is not null)
        {
            caller(auth);
            return (context, endpoint.RequestDelegate!, scope);
        }
        var middleware = new AuthMiddleware(endpoint.RequestDelegate!);
        return (context, c => middleware.InvokeAsync(c, auth, scope.ServiceProvider.GetRequiredService<AppSettings>(),
            scope.ServiceProvider.GetRequiredService<IUserManager>()), scope);
    }

    private static (RouteEndpoint, RouteValueDictionary) Match(IServiceProvider services, string method, string path)
    {
        var endpoints = services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Where(e => e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods.Contains(method) == true
                && !e.RoutePattern.Parameters.Any(p => p.IsCatchAll))
            .OrderBy(e => e.RoutePattern.Parameters.Count);
        foreach (var endpoint in endpoints)
        {
            var values = new RouteValueDictionary();
            if (new TemplateMatcher(new RouteTemplate(endpoint.RoutePattern), []).TryMatch(path, values)
                && endpoint.RoutePattern.Parameters.All(p => p.ParameterPolicies.All(c => c.Content != "guid")
                    || Guid.TryParse(values[p.Name]?.ToString(), out _)))
                return (endpoint, values);
        }
        throw new InvalidOperationException($"No route for {method} {path}");
    }

    private sealed class HasBody : IHttpRequestBodyDetectionFeature { public bool CanHaveBody => true; }
}
