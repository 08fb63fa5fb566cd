/*
 * Registers the licensing stack as singletons, each built once per container. The licence client
 * gets its own HttpClient, whose base URL comes from configuration first, then the environment
 * variable, then the built-in default. The manager is built by hand because it needs the app
 * version string, which the container cannot supply.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Platform;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Licensing;

public static class LicensingServiceCollectionExtensions
{
    /// <summary>
    /// Configuration key or environment variable holding the licence server's base URL;
    /// <see cref="LicenseConstants.ApiBaseUrl"/> when unset.
    /// </summary>
    public const string ApiUrlSetting = "OBMENIA_LICENSE_API";

    /// <summary>Registers the licence manager and the client, stores and services it runs on.</summary>
    public static IServiceCollection AddLicensing(this IServiceCollection services, string appVersion)
    {
        // TryAdd leaves any TimeProvider registered earlier in place, so the validator and the
        // manager share whichever clock was registered first.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ILicenseStore, WindowsLicenseStore>();
        services.AddSingleton<IHardwareIdProvider, WindowsHardwareIdProvider>();
        services.AddSingleton<ITtsKeyStore, WindowsTtsKeyStore>();
        services.AddSingleton(sp => new LicenseValidator(
            sp.GetRequiredService<ILogger<LicenseValidator>>(), sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<OfflineActivationService>();
        services.AddSingleton<ILicenseClient>(sp =>
        {
            // GetService returns null when no configuration is registered, so the environment
            // variable and then the default are tried.
            var url = sp.GetService<IConfiguration>()?[ApiUrlSetting]
                      ?? Environment.GetEnvironmentVariable(ApiUrlSetting)
                      ?? LicenseConstants.ApiBaseUrl;
            var http = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            return new LicenseClient(http, sp.GetRequiredService<ILogger<LicenseClient>>());
        });
        // The lambda captures appVersion, so every check and request carries the version passed at
        // registration.
        services.AddSingleton(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseClient>(),
            sp.GetRequiredService<ILicenseStore>(),
            sp.GetRequiredService<IHardwareIdProvider>(),
            sp.GetRequiredService<LicenseValidator>(),
            sp.GetRequiredService<OfflineActivationService>(),
            sp.GetRequiredService<ILogger<LicenseManager>>(),
            sp.GetRequiredService<TimeProvider>(),
            appVersion));
        return services;
    }
}
