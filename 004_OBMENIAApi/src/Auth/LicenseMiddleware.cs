using OBMENIA.Api.Contracts;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Api.Auth;

/// <summary>
/// While the licence is not operational, answers /api routes with <see cref="LicenseRequiredResponse"/>
/// (403), except the routes needed to get licensed and set up. Other paths (UI, /health, docs) pass;
/// /mcp has its own gate.
/// </summary>
public sealed class LicenseMiddleware(RequestDelegate next)
{
    private static readonly string[] OpenRoutes =
    [
        "/api/license", "/api/auth", "/api/branding", "/api/discovery", "/api/setup", "/api/system/update",
    ];

    public async Task InvokeAsync(HttpContext context, LicenseManager licenseManager)
    {
        var path = context.Request.Path;
        if (path.StartsWithSegments("/api")
            && !OpenRoutes.Any(r => path.StartsWithSegments(r, StringComparison.OrdinalIgnoreCase))
            && !LicenseFeatures.IsOperational(licenseManager))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new LicenseRequiredResponse
            {
                Status = licenseManager.CurrentStatus?.Status.ToString().ToLowerInvariant() ?? "none",
            });
            return;
        }

        await next(context);
    }
}
