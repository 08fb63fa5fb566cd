namespace OBMENIA.Web;

/// <summary>
/// Web-layer branding facade. Delegates to <see cref="OBMENIA.Api.Endpoints.BrandingInfo"/>
/// in the Api layer — the single source of truth for all branding values.
/// </summary>
internal static class AppBranding
{
    /// <summary>
    /// Created once per process, and every property reads through this one instance, so
    /// BrandingInfo alone supplies the values.
    /// </summary>
    private static readonly global::OBMENIA.Api.Endpoints.BrandingInfo _info = new();

    public static string AppName => _info.AppName;
    public static string AppShortName => _info.AppShortName;
    public static string AppUrl => _info.AppUrl;
}
