/*
 * GET /api/branding returns the BrandingInfo instance handed to the handler, unchanged, as JSON.
 */
namespace OBMENIA.Api.Endpoints;

public static class BrandingEndpoints
{
    public static void MapBrandingEndpoints(this WebApplication app)
    {
        app.MapGet("/api/branding", (BrandingInfo branding) => Results.Ok(branding))
            .WithName("GetBranding")
            .WithSummary("Returns application branding constants")
            .Produces<BrandingInfo>();
    }
}

public class BrandingInfo
{
    public string AppName { get; set; } = "Multi Zone Audio Player";
    public string AppShortName { get; set; } = "OBMENIA";
    public string AppUrl { get; set; } = "https://vendor.example";
    /// <summary>
    /// {lang} is a literal placeholder in a plain, non-interpolated string, and nothing in this
    /// code substitutes it.
    /// </summary>
    public string PurchaseUrl { get; set; } = "https://vendor.example/{lang}/buy/";
}
