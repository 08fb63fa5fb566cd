using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Abstractions;
using OBMENIA.Audio.Managers;
using OBMENIA.Api.Endpoints;
using OBMENIA.Api.Contracts;
using OBMENIA.Audio.Engine;
using OBMENIA.Media.Database;
using OBMENIA.Media.Scanning;
using OBMENIA.Media.Managers;
using OBMENIA.Media.Migration;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Services;
using OBMENIA.AirPlay;
using OBMENIA.Api.Tts;
using OBMENIA.Api.UkraineAlarm;
using OBMENIA.SoundMachine;
using OBMENIA.SoundMachine.Accounts;
using OBMENIA.SoundMachine.Api;
using OBMENIA.SoundMachine.Catalog;
using OBMENIA.SoundMachine.Playback;
using OBMENIA.SoundMachine.Session;
using OBMENIA.Api.Services;
using OBMENIA.Api.Auth;
using Scalar.AspNetCore;

// UTF-8 console output so the structured request logs can carry non-ASCII jingle/track titles.
// Set before WebApplication.CreateBuilder so the console logger binds UTF-8 too.
Console.OutputEncoding = System.Text.Encoding.UTF8;

// Off Windows, GetFolderPath answers "" until ~/.config (~/.local/share) exists, which would put the data
// in the working directory: create the folders so the data lands where it does on Windows.
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

// Ensure wwwroot exists before WebApplication.CreateBuilder() snapshots it.
var wwwroot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
// The base directory can differ from the working directory when the exe is launched from
// elsewhere; the static-file block below reads this base-directory copy.
if (!Directory.Exists(wwwroot))
{
    Directory.CreateDirectory(wwwroot);
}

// Also ensure wwwroot exists in current working directory
var cwdWwwroot = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");
// The host's content root defaults to the working directory, and its web root resolves to wwwroot
// under it, so this copy must exist too.
if (!Directory.Exists(cwdWwwroot))
{
    Directory.CreateDirectory(cwdWwwroot);
}

// Configure logging BEFORE building the host: providers are registered on
// WebApplicationBuilder.Logging.
var builder = WebApplication.CreateBuilder(args);

// This drops the default providers so console output appears once, in the single-line form
// configured below.
builder.Logging.ClearProviders();
// Use a single-line console formatter so each log entry reduces to a 1-line status message.
builder.Logging.AddSimpleConsole(options =>
{
    options.SingleLine = true;
    options.TimestampFormat = "[yyyy-MM-dd HH:mm:ss] ";
    options.IncludeScopes = false;
});

// --- Configuration tiers (precedence: base < user) ---
builder.Configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
// This file is added after appsettings.json, so its keys override the base file. It is only added
// if it exists at startup, so a file created later is not read until restart despite
// reloadOnChange.
var userSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", "user-settings.json");
if (System.IO.File.Exists(userSettingsPath))
    builder.Configuration.AddJsonFile(userSettingsPath, optional: true, reloadOnChange: true);

// Get returns null when the section is absent; defaults are then used for every setting.
var appSettings = builder.Configuration.GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();

// Instance identity: stable per-installation GUID, minted on first boot (EnsureInstanceId).
var mintedInstanceId = OBMENIA.Core.Utils.InstanceIdentity.EnsureInstanceId(appSettings);

// --- File logging: logs in ApplicationData\OBMENIA\logs ---
try
{
    var logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", "logs");
    // Matching is case-insensitive. Null, "trace", "critical" or any unknown value falls back to
    // Information.
    var fileLogLevel = (appSettings.LogLevel?.ToLowerInvariant()) switch
    {
        "debug" => LogLevel.Debug,
        "warning" => LogLevel.Warning,
        "error" => LogLevel.Error,
        _ => LogLevel.Information
    };
    builder.Logging.AddProvider(new OBMENIA.Api.Logging.FileLoggerProvider(
        logsDir,
        fileLogLevel,
        appSettings.MaxLogFileSizeMb,
        maxRetainedFiles: 10));

    // Lower the global minimum so the provider receives debug entries when the
    // configured level is more verbose than the host default.
    if (fileLogLevel < LogLevel.Information)
    {
        // SetMinimumLevel alone is not enough; the filter applies to every provider. With "debug"
        // the console also receives Debug entries, and Trace stays excluded.
        builder.Logging.SetMinimumLevel(fileLogLevel);
        builder.Logging.AddFilter((_, level) => level >= fileLogLevel);
    }
}
catch (Exception ex)
{
    // Logging is not built yet, so this goes straight to the console. A file-logging failure never
    // stops startup.
    Console.WriteLine($"[WARN] Failed to initialize file logging: {ex.Message}");
}

// Handle reset-auth command
if (args.Contains("--reset-auth"))
{
    // This changes the settings object before it is registered as a singleton, so every
    // AppSettings consumer in this run sees auth disabled.
    appSettings.AuthEnabled = false;
    Console.WriteLine("[AUTH] Auth has been reset. Authentication is now disabled.");
}

// Network binding: honor an explicit --urls argument or ASPNETCORE_URLS env.
// Otherwise bind to the configured API port: 127.0.0.1 unless the admin explicitly
// enables LAN exposure (ExposeToLocalNetwork), in which case 0.0.0.0.
var hasExplicitUrls = args.Any(a =>
        a.Equals("--urls", StringComparison.OrdinalIgnoreCase) ||
        a.StartsWith("--urls=", StringComparison.OrdinalIgnoreCase)) ||
    !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_URLS"));
// Both "--urls value" and "--urls=value" count, as does ASPNETCORE_URLS. UseUrls is skipped then
// so the explicit binding stands.
if (!hasExplicitUrls)
{
    var bindHost = appSettings.ExposeToLocalNetwork ? "0.0.0.0" : "127.0.0.1";
    builder.WebHost.UseUrls($"http://{bindHost}:{appSettings.ApiPort}");
    Console.WriteLine($"[NET] No --urls provided; binding API to http://{bindHost}:{appSettings.ApiPort} (ExposeToLocalNetwork={appSettings.ExposeToLocalNetwork}).");
}

// Bind composed settings for DI consumers
builder.Services.AddSingleton(appSettings);

// Multi-brand visual identity
builder.Services.AddSingleton(new OBMENIA.Api.Endpoints.BrandingInfo());

// Audio and player services (singletons for state management)
// Zone Definition Store (must be registered first as Engine and Manager depend on it)
builder.Services.AddSingleton<IZoneDefinitionStore, ZoneDefinitionStore>();

builder.Services.AddSingleton<IAudioEngine, BassAudioEngine>();
builder.Services.AddSingleton<IMatrixRouter, MatrixRouter>();
builder.Services.AddSingleton<DuckingCoordinator>();
builder.Services.AddSingleton<IPlayerManager, PlayerManager>();
builder.Services.AddSingleton<IStreamZoneHost, StreamZoneHost>();
builder.Services.AddSingleton<IZoneManager, ZoneManager>();

// Per-process loopback capture (process-capture source type).
builder.Services.AddSingleton<OBMENIA.Audio.Capture.ProcessLoopback.ProcessCaptureRegistry>();
// This forwards the interface to the concrete singleton so both resolve to one instance.
// Registering AddSingleton<IProcessLoopbackCapture, ProcessCaptureRegistry> would build a second,
// separate registry. The same pattern is used for every interface/concrete pair below.
builder.Services.AddSingleton<IProcessLoopbackCapture>(sp =>
    sp.GetRequiredService<OBMENIA.Audio.Capture.ProcessLoopback.ProcessCaptureRegistry>());
builder.Services.AddSingleton<OBMENIA.Audio.Capture.ProcessLoopback.AudioSessionWatcher>();

// AirPlay Receiver — one factory per process.
builder.Services.AddSingleton<OBMENIA.AirPlay.IAirPlayReceiverFactory>(sp =>
{
    var settings = sp.GetRequiredService<AppSettings>();
    return new OBMENIA.AirPlay.AirPlayReceiverFactory(
        rtspPortStart: settings.AirPlayRtspPortStart,
        rtspPortCount: settings.AirPlayRtspPortCount,
        udpPortStart: settings.AirPlayUdpPortStart,
        udpPortCount: settings.AirPlayUdpPortCount,
        loggerFactory: sp.GetRequiredService<ILoggerFactory>());
});

// Media library services with SQLite persistence
var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", "obmenia.db");
builder.Services.AddSingleton(sp =>
    new MediaDatabase(dbPath, sp.GetRequiredService<ILogger<MediaDatabase>>()));

// Media scanning services
builder.Services.AddSingleton<BassTagReader>();
builder.Services.AddSingleton<MediaScanner>();
builder.Services.AddSingleton<FolderWatcher>();

// Unified MediaLibrary service (single instance, SQLite-backed)
builder.Services.AddSingleton<OBMENIA.Media.Services.MediaLibrary>();
builder.Services.AddSingleton<IMediaLibrary>(sp =>
    sp.GetRequiredService<OBMENIA.Media.Services.MediaLibrary>());

// Library scan coordinator
builder.Services.AddSingleton<LibraryScanCoordinator>();

// Playlist migration and managers
builder.Services.AddSingleton<PlaylistMigrator>();
builder.Services.AddSingleton<SqlitePlaylistManager>();
builder.Services.AddSingleton<IPlaylistManager>(sp => sp.GetRequiredService<SqlitePlaylistManager>());

// Bulk playlist import
builder.Services.AddSingleton<OBMENIA.Media.Services.BulkPlaylistImporter>();

// Jingle services
builder.Services.AddSingleton<IJingleManager, JingleManager>();

// TTS voice generation
// Windows voices are only registered on Windows 10 2004 or later.
if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
{
    builder.Services.AddSingleton<ITtsProvider, WindowsTtsProvider>();
}
// This client is created once in the singleton factory below, so the provider holds it, with its
// 30 s timeout, for the process lifetime.
builder.Services.AddHttpClient("AzureTts", client =>
{
    client.Timeout = TimeSpan.FromSeconds(30);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA/1.0");
});
builder.Services.AddSingleton<AzureTtsProvider>(sp =>
    new AzureTtsProvider(
        sp.GetRequiredService<IHttpClientFactory>().CreateClient("AzureTts"),
        sp.GetRequiredService<ITtsKeyStore>(),
        sp.GetRequiredService<LicenseManager>(),
        sp.GetRequiredService<ILogger<AzureTtsProvider>>()));
// Several ITtsProvider registrations stack. IEnumerable<ITtsProvider> yields all of them in
// registration order: the Windows provider when present, then Azure, then ElevenLabs. A single
// ITtsProvider resolve returns only the last one registered.
builder.Services.AddSingleton<ITtsProvider>(sp => sp.GetRequiredService<AzureTtsProvider>());

builder.Services.AddHttpClient("ElevenLabsTts", client =>
{
    client.Timeout = TimeSpan.FromSeconds(30);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA/1.0");
});
builder.Services.AddSingleton<ElevenLabsTtsProvider>(sp =>
    new ElevenLabsTtsProvider(
        sp.GetRequiredService<IHttpClientFactory>().CreateClient("ElevenLabsTts"),
        sp.GetRequiredService<ITtsKeyStore>(),
        sp.GetRequiredService<LicenseManager>(),
        sp.GetRequiredService<ILogger<ElevenLabsTtsProvider>>()));
builder.Services.AddSingleton<ITtsProvider>(sp => sp.GetRequiredService<ElevenLabsTtsProvider>());

// TtsService resolves the registered ITtsProvider implementations from DI.
builder.Services.AddSingleton<ITtsService, TtsService>();

// TimeProvider abstraction (clock injection)
builder.Services.TryAddSingleton<TimeProvider>(TimeProvider.System);

// SoundMachine services (Windows-only)
if (OperatingSystem.IsWindows())
{
    // Relative request paths on this client resolve against the BaseAddress.
    builder.Services.AddHttpClient("SoundMachine", client =>
    {
        client.BaseAddress = new Uri("https://api.sound-machine.com");
        client.Timeout = TimeSpan.FromSeconds(20);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA/1.0");
    });
    builder.Services.AddSingleton<ISmApi>(sp => new SmApiClient(
        sp.GetRequiredService<IHttpClientFactory>().CreateClient("SoundMachine"),
        sp.GetRequiredService<TimeProvider>()));
    builder.Services.AddSingleton<ISmAccountStore, WindowsSmAccountStore>();
    // ISmCredentialBroker delegates to the licensing server.
    builder.Services.AddSingleton<ISmCredentialBroker, LicenseServerSmBroker>();
    builder.Services.AddSingleton<SmSessionManager>();
    builder.Services.AddSingleton<SoundMachineCatalog>();
    builder.Services.AddSingleton<SoundMachinePlayback>();
    builder.Services.AddSingleton<ISoundMachinePlayback>(sp => sp.GetRequiredService<SoundMachinePlayback>());
}

// GetService returns null off Windows, where ISoundMachinePlayback is not registered. This service
// is therefore registered on every platform but gets no playback there.
builder.Services.AddSingleton(sp => new SoundMachinePlayerService(
    sp.GetRequiredService<IPlayerManager>(),
    sp.GetService<ISoundMachinePlayback>(),
    sp.GetRequiredService<IWorkspaceManager>()));

// Preset manager
builder.Services.AddSingleton<IPresetManager, PresetManager>();

// First-run onboarding service
builder.Services.AddSingleton<FirstRunService>();

// Zone device re-pointing
builder.Services.AddSingleton<ZoneDeviceReassigner>();

// Workspace manager
builder.Services.AddSingleton<IWorkspaceManager, WorkspaceManager>();

// Event publisher (real-time updates)
builder.Services.AddSingleton<IEventPublisher, EventPublisher>();

// User/profile manager
builder.Services.AddSingleton<IUserManager, UserManager>();

// Prayer time calculator
builder.Services.AddSingleton<IPrayerTimeCalculator, PrayTimesCalculator>();

// Ukraine alarm (air-raid siren) monitor
builder.Services.AddSingleton<RegionTree>();
builder.Services.AddHttpClient("UkraineAlarm", client =>
{
    client.Timeout = TimeSpan.FromSeconds(30);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA/1.0");
}).RemoveAllLoggers(); // The API key is a secret — keep it out of request logs.
builder.Services.AddSingleton<UkraineAlarmClient>();
builder.Services.AddSingleton<IUkraineAlarmClient>(sp => sp.GetRequiredService<UkraineAlarmClient>());
if (OperatingSystem.IsWindows())
    builder.Services.AddSingleton<IUkraineAlarmKeyStore, WindowsUkraineAlarmKeyStore>();
builder.Services.AddSingleton(sp => new UkraineAlarmMonitor(
    sp.GetRequiredService<IUkraineAlarmClient>(),
    sp.GetRequiredService<IScheduler>(),
    sp.GetRequiredService<IEventPublisher>(),
    sp.GetRequiredService<RegionTree>(),
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<ILogger<UkraineAlarmMonitor>>(),
    // GetService: the key store is registered only on Windows.
    sp.GetService<IUkraineAlarmKeyStore>(),
    // Gated on the license; resolved lazily so the monitor constructs before LicenseManager does.
    () => OBMENIA.Licensing.LicenseFeatures.IsEnabled(
        sp.GetRequiredService<LicenseManager>(), OBMENIA.Licensing.LicenseFeature.UkraineAlarm)));
// This hosted-service registration forwards to the singleton above, so the monitor injected
// elsewhere is the instance the host starts and stops. Hosted services start in registration
// order, so this one starts before SchedulerService's StartAsync has run.
builder.Services.AddHostedService(sp => sp.GetRequiredService<UkraineAlarmMonitor>());

// Scheduler service (background job execution)
builder.Services.AddSingleton<SchedulerService>();
builder.Services.AddSingleton<IScheduler>(sp => sp.GetRequiredService<SchedulerService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<SchedulerService>());

// Auth context (per-request state populated by AuthMiddleware)
builder.Services.AddScoped<AuthContext>();

// Level metering service (for real-time VU meter readings)
builder.Services.AddSingleton<OBMENIA.Audio.Services.LevelMeteringService>();

// Player AGC
builder.Services.AddSingleton<OBMENIA.Audio.Dsp.PlayerAgcEngine>();
builder.Services.AddHostedService<OBMENIA.Api.Services.PlayerAgcBackgroundService>();

// Player state monitoring
builder.Services.AddHostedService<PlayerStateBackgroundService>();

// Power management service — prevents Windows from entering standby/hibernate
// while there are active protected players.
if (OperatingSystem.IsWindows())
{
    builder.Services.AddHostedService<PowerManagementService>();
}

// Stuck-player diagnostics
builder.Services.AddSingleton<OBMENIA.Api.Services.StuckPlayerDiagnostics>();

// Stream-health monitor
builder.Services.AddHostedService<OBMENIA.Api.Services.StreamHealthMonitorService>();

// Player watchdog
builder.Services.AddHostedService<OBMENIA.Api.Services.PlayerWatchdog.PlayerWatchdogService>();

// Device recovery. Timings are DI-swappable (see DeviceRecoveryTimings).
builder.Services.AddSingleton(OBMENIA.Api.Services.DeviceRecovery.DeviceRecoveryTimings.Default);
builder.Services.AddSingleton<OBMENIA.Api.Services.DeviceRecovery.IDeviceRecoveryTarget,
    OBMENIA.Api.Services.DeviceRecovery.EngineDeviceRecoveryTarget>();
builder.Services.AddHostedService<OBMENIA.Api.Services.DeviceRecovery.DeviceRecoveryService>();

// Discovery beacon — advertises the API on UDP:DiscoveryPort.
builder.Services.AddSingleton(new OBMENIA.Api.Services.Discovery.DiscoveryBeaconOptions(
    appSettings.DiscoveryPort, appSettings.ExposeToLocalNetwork));
// DiscoveryInfoProvider is registered further down. That works because this factory only runs on
// first resolve, after Build.
builder.Services.AddSingleton(sp => new OBMENIA.Api.Services.Discovery.DiscoveryBeaconService(
    sp.GetRequiredService<OBMENIA.Api.Services.Discovery.DiscoveryBeaconOptions>(),
    sp.GetRequiredService<OBMENIA.Api.Services.Discovery.DiscoveryInfoProvider>(),
    TimeProvider.System,
    sp.GetRequiredService<ILogger<OBMENIA.Api.Services.Discovery.DiscoveryBeaconService>>()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<OBMENIA.Api.Services.Discovery.DiscoveryBeaconService>());

// mDNS (DNS-SD) advertisement of the API as "_obmenia._tcp", in addition to the UDP beacon.
builder.Services.AddSingleton(sp => new OBMENIA.Api.Services.Discovery.DiscoveryMdnsService(
    appSettings.ExposeToLocalNetwork,
    () => OBMENIA.AirPlay.AirPlayReceiverFactory.CreateAdvertiser(
        sp.GetRequiredService<ILoggerFactory>().CreateLogger<OBMENIA.AirPlay.Mdns.MdnsAdvertiser>(),
        "_obmenia._tcp"),
    sp.GetRequiredService<OBMENIA.Api.Services.Discovery.DiscoveryInfoProvider>(),
    sp.GetRequiredService<ILogger<OBMENIA.Api.Services.Discovery.DiscoveryMdnsService>>()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<OBMENIA.Api.Services.Discovery.DiscoveryMdnsService>());

// Internet-reachability monitor
builder.Services.AddSingleton<InternetMonitorService>();
builder.Services.AddSingleton<OBMENIA.Core.Abstractions.IInternetMonitor>(sp => sp.GetRequiredService<InternetMonitorService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<InternetMonitorService>());

// Update availability check
builder.Services.AddSingleton<UpdateState>();
builder.Services.AddHostedService<UpdateCheckService>();

// License watch service (periodic verification)
builder.Services.AddHostedService(sp => new LicenseWatchService(
    sp.GetRequiredService<LicenseManager>(),
    sp.GetRequiredService<IPlayerManager>(),
    sp.GetRequiredService<IStreamZoneHost>(),
    sp.GetRequiredService<IEventPublisher>(),
    sp.GetRequiredService<ILogger<LicenseWatchService>>(),
    sp.GetRequiredService<TimeProvider>(),
    TimeSpan.FromMinutes(15)));

// License system — reads OBMENIA version from the assembly's informational version.
var appVersion = ReadAppVersion();
builder.Services.AddLicensing(appVersion);

// Discovery info provider
builder.Services.AddSingleton(new OBMENIA.Api.Services.Discovery.DiscoveryInfoProvider(appSettings, appVersion));

// HTTP client for Radio Browser API (on-demand search only)
builder.Services.AddHttpClient("RadioBrowser", client =>
{
    client.Timeout = TimeSpan.FromSeconds(15);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("OBMENIA/1.0");
});

// MCP authorization policies
McpAuthorizationPolicies.AddMcpAuthorizationPolicies(builder.Services);

// MCP session tracker (counts active MCP sessions)
builder.Services.AddSingleton<OBMENIA.Api.Mcp.McpSessionTracker>();

// MCP Server — Streamable HTTP transport.
builder.Services.AddMcpServer(options =>
    {
        options.ServerInfo = new ModelContextProtocol.Protocol.Implementation
        {
            Name = "OBMENIA",
            Version = appVersion
        };
        options.Capabilities = new ModelContextProtocol.Protocol.ServerCapabilities
        {
            Resources = new ModelContextProtocol.Protocol.ResourcesCapability
            {
                Subscribe = true,
                ListChanged = true
            }
        };
    })
    .WithHttpTransport(httpOptions =>
    {
        // The session is added before RunAsync and removed in finally, so a session that is
        // cancelled or throws still leaves the tracker and the active count does not drift upward.
        httpOptions.RunSessionHandler = async (httpContext, session, ct) =>
        {
            var tracker = httpContext.RequestServices.GetRequiredService<OBMENIA.Api.Mcp.McpSessionTracker>();
            tracker.Add(session);
            try { await session.RunAsync(ct); }
            finally { tracker.Remove(session); }
        };
    })
    .AddAuthorizationFilters()
    .WithTools<OBMENIA.Api.Mcp.Tools.PlaybackTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.VolumeTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.RoutingTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.SystemTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.PlayerManagementTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.PlaylistTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.DspTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.WorkspaceTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.JingleTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.LibraryTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.RadioTools>()
    .WithTools<OBMENIA.Api.Mcp.Tools.SoundMachineTools>()
    .WithResources<OBMENIA.Api.Mcp.Resources.WorkspaceResources>();

// MCP state-notification service.
builder.Services.AddHostedService<OBMENIA.Api.Mcp.McpNotificationService>();

// MCP connection record store and publisher.
builder.Services.AddSingleton<OBMENIA.Api.Mcp.IMcpConnectionStore, OBMENIA.Api.Mcp.DpapiMcpConnectionStore>();
builder.Services.AddSingleton<OBMENIA.Api.Mcp.McpConnectionPublisher>();

// Configure JSON serialization options for minimal APIs
builder.Services.ConfigureHttpJsonOptions(options =>
{
    // Inserting at index 0 makes the source-generated context the first resolver consulted. Types
    // it does not cover fall through to the later resolvers in the chain.
    options.SerializerOptions.TypeInfoResolverChain.Insert(0, OBMENIA.Api.Serialization.ApiJsonContext.Default);
});

// OpenAPI & Scalar — document version read from the entry assembly version.
var assemblyVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
var openApiVersion = assemblyVersion is not null
    ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}"
    : "0.0.0";

builder.Services.AddOpenApi(options =>
{
    options.AddDocumentTransformer((document, _, _) =>
    {
        document.Info = new Microsoft.OpenApi.Models.OpenApiInfo
        {
            Title = "OBMENIA API",
            Description = "Multi-Zone Audio Player REST API for controlling audio playback, routing, devices, and system configuration.",
            Version = openApiVersion,
            Contact = new Microsoft.OpenApi.Models.OpenApiContact
            {
                Name = "OBMENIA Support",
                Url = new Uri("https://support.example")
            }
        };
        // Clear Servers so generated SDKs resolve to the client's own base URL.
        document.Servers?.Clear();
        return Task.CompletedTask;
    });

    // Make reference-type schemas non-nullable.
    options.AddSchemaTransformer((schema, context, _) =>
    {
        // IsClass is true for string, arrays and collections as well as DTOs, so their schemas are
        // marked non-nullable too.
        if (context.JsonTypeInfo.Type.IsClass)
        {
            schema.Nullable = false;
        }
        return Task.CompletedTask;
    });
});

// CORS for Web UI
builder.Services.AddCors(options =>
{
    options.AddPolicy("AllowWebUI", policy =>
    {
        // Only loopback origins; the bundled web UI is served same-origin.
        policy.SetIsOriginAllowed(origin =>
                  Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
              .AllowAnyHeader()
              .AllowAnyMethod()
              // Expose X-Tts-Synthesis-Hash so browser clients can read it.
              .WithExposedHeaders("X-Tts-Synthesis-Hash")
              .AllowCredentials();
    });
});

var app = builder.Build();

// Compute the MCP connection record once listeners have bound — addresses don't exist earlier.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var publisher = app.Services.GetRequiredService<OBMENIA.Api.Mcp.McpConnectionPublisher>();
    var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
        .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses
        ?? new List<string>();
    publisher.OnServerStarted(addresses);
    publisher.PublishAsync();
});

// Persist a newly minted instance id right away.
if (mintedInstanceId)
{
    // The save runs only when the registered IWorkspaceManager is the concrete WorkspaceManager.
    // Any other implementation skips it silently, and the same holds for every "is ConcreteType"
    // cast below.
    if (app.Services.GetRequiredService<IWorkspaceManager>() is WorkspaceManager buftMgr)
    {
        buftMgr.SaveAppSettingsPublic();
    }
}

// Initialize all services
await InitializeServicesAsync(app.Services);

// Begin watching audio sessions for process loopback capture.
app.Services.GetRequiredService<OBMENIA.Audio.Capture.ProcessLoopback.AudioSessionWatcher>().Start();

// --- Middleware Pipeline ---
app.UseCors("AllowWebUI");
// Order matters: LicenseMiddleware, then AuthMiddleware, which fills the scoped AuthContext, then
// the MCP gate below that reads it. Moving the gate above AuthMiddleware would make it read an
// empty context.
app.UseMiddleware<OBMENIA.Api.Auth.LicenseMiddleware>();
app.UseMiddleware<OBMENIA.Api.Auth.AuthMiddleware>();
app.UseAuthorization();

// MCP license gate middleware — block /mcp when feature not licensed.
app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    // StartsWithSegments is case-insensitive and matches "/mcp" and "/mcp/..." but not "/mcpx", so
    // sibling routes are not gated.
    if (path.StartsWithSegments("/mcp"))
    {
        var licenseManager = context.RequestServices.GetRequiredService<LicenseManager>();
        // The license is checked before the API key, so an unlicensed install answers 403 even to
        // callers that send a valid key.
        if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.Mcp))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("MCP Server feature is not enabled in your license.");
            return;
        }

        // Require a valid API key.
        var auth = context.RequestServices.GetRequiredService<AuthContext>();
        // A true result from RequireAuth rejects the request here; only a false result lets an
        // /mcp request reach the endpoint.
        if (auth.RequireAuth())
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("A valid API key is required. Pass it as an X-API-Key header (see Settings → MCP Server in OBMENIA).");
            return;
        }
    }
    await next();
});

// MCP Server endpoint
app.MapMcp("/mcp");

// OpenAPI & Scalar documentation
app.MapOpenApi("/openapi/{documentName}.json");
app.MapScalarApiReference(options =>
{
    options
        .WithTitle("OBMENIA API")
        .WithTheme(Scalar.AspNetCore.ScalarTheme.Solarized)
        .WithDefaultHttpClient(Scalar.AspNetCore.ScalarTarget.CSharp, Scalar.AspNetCore.ScalarClient.HttpClient);
});

// Map endpoints
app.MapAuthEndpoints();
app.MapDiscoveryEndpoints();
app.MapUserEndpoints();
app.MapDevicesEndpoints();
app.MapInputDevicesEndpoints();
app.MapAudioProcessesEndpoints();
app.MapZonesEndpoints();
app.MapSetupEndpoints();
app.MapPlayersEndpoints();
app.MapPlaylistsEndpoints();
app.MapMatrixEndpoints();
app.MapSettingsEndpoints();
app.MapStreamEndpoints();
app.MapJinglesEndpoints();
app.MapTtsEndpoints();
app.MapSoundMachineEndpoints();
app.MapPresetsEndpoints();
app.MapSchedulerEndpoints();
app.MapPrayerEndpoints();
app.MapUkraineAlarmEndpoints();
app.MapWorkspaceEndpoints();
app.MapLibraryEndpoints();
app.MapScanEndpoints();
app.MapLicenseEndpoints();
app.MapMcpEndpoints();
app.MapBrandingEndpoints();
app.MapUpdateEndpoints();

// Serve the web app from wwwroot next to the EXE. Every .html must revalidate, while
// files under /assets may carry an immutable cache header.
var wwwrootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
if (Directory.Exists(wwwrootPath))
{
    app.UseStaticFiles(new StaticFileOptions
    {
        OnPrepareResponse = ctx =>
        {
            var name = ctx.File.Name;
            if (name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            {
                // index.html must always be refetched, while files under /assets may be cached for
                // 31536000 s (365 days) as immutable.
                ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                ctx.Context.Response.Headers.Pragma = "no-cache";
                ctx.Context.Response.Headers.Expires = "0";
            }
            else if (name.Contains('.') &&
                     ctx.Context.Request.Path.StartsWithSegments("/assets"))
            {
                ctx.Context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            }
        }
    });
    // MapFallbackToFile only matches paths without a file extension. A missing asset path returns
    // 404, while any other unmatched path returns index.html for client-side routing.
    app.MapFallbackToFile("index.html");
}

// Health check endpoint
app.MapGet("/health", (IInternetMonitor internetMonitor) =>
{
    var version = System.Reflection.Assembly.GetEntryAssembly()
        ?.GetName().Version?.ToString(4) ?? "unknown";
    return Results.Ok(new HealthCheckResponse
    {
        Version = version,
        BuildTime = "2026-11-19 17:09:42 UTC",
        InternetOnline = internetMonitor.IsOnline
    });
})
.WithName("HealthCheck")
.WithSummary("API health check")
.WithTags("Health")
.Produces<HealthCheckResponse>();

// On shutdown, stop AirPlay receivers cleanly so their DNS-SD registrations get
// unregistered instead of lingering.
var hostLifetime = app.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
// ApplicationStopping callbacks run synchronously before the host stops hosted services. That is
// why the async calls here are blocked on with GetResult, and each blocking call delays shutdown
// by its duration.
hostLifetime.ApplicationStopping.Register(() =>
{
    var logger = app.Services.GetRequiredService<ILogger<Program>>();
    var workspaceManager = app.Services.GetRequiredService<IWorkspaceManager>();

    // Stop all active AirPlay receivers
    try
    {
        var playerManager = app.Services.GetRequiredService<IPlayerManager>();
        // ToList materializes the AirPlay players before any are stopped, so the loop does not
        // enumerate a collection whose states it is changing.
        var airplayPlayers = playerManager.GetAllAsync().GetAwaiter().GetResult()
            .Where(p => p.Type == OBMENIA.Core.Domain.Enums.SourceType.AirPlay
                     && p.State != OBMENIA.Core.Domain.Enums.PlaybackState.Stopped)
            .ToList();

        // Capture prior state BEFORE StopAsync and restore it afterwards so the next
        // startup sees the players in their previous state.
        foreach (var player in airplayPlayers)
        {
            var priorState = player.State;
            playerManager.StopAsync(player.Id).GetAwaiter().GetResult();
            player.State = priorState; // Preserve Playing so the next restore can resume.
        }

        if (airplayPlayers.Count > 0)
            logger.LogInformation("Stopped {Count} AirPlay player(s); DNS-SD registrations withdrawn", airplayPlayers.Count);
    }
    catch (Exception ex)
    {
        logger.LogWarning(ex, "Failed to stop AirPlay players cleanly");
    }

    // Stop Stream zone playback cleanly — mirrors the AirPlay branch above.
    var streamHost = app.Services.GetRequiredService<OBMENIA.Core.Abstractions.IStreamZoneHost>();
    try
    {
        streamHost.StopAsync().GetAwaiter().GetResult();
        logger.LogInformation("Stream zone host stopped");
    }
    catch (Exception ex)
    {
        logger.LogWarning(ex, "Failed to stop stream zone host cleanly");
    }

    logger.LogInformation("Application shutting down, saving settings...");
    if (workspaceManager is WorkspaceManager mgr)
    {
        mgr.SaveAppSettingsPublic();
        logger.LogInformation("Settings saved successfully");
    }
});

app.Run();

public partial class Program
{
    // Reads the app version from the entry assembly's informational version, stripping any
    // "+sha" build-metadata suffix; falls back to the assembly version, then "1.0.0.0".
    internal static string ReadAppVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+');
            var core = plusIndex >= 0 ? informational.Substring(0, plusIndex) : informational;
            if (Version.TryParse(core, out _))
            {
                return AppVersionForLicensing(core);
            }
        }

        var version = assembly?.GetName().Version;
        if (version is not null)
        {
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}.{Math.Max(0, version.Revision)}";
        }
        return "1.0.0.0";
    }

    // Normalize a version to the 4-part form the license server compares.
    // Already 4-part versions are truncated to their first four parts.
    internal static string AppVersionForLicensing(string version)
    {
        var parts = version.Split('.');
        return parts.Length >= 4 ? string.Join('.', parts[..4])
            : parts.Length == 3 ? version + ".0"
            : parts.Length == 2 ? version + ".0.0"
            : parts.Length == 1 ? version + ".0.0.0"
            : "1.0.0.0";
    }

    /// <summary>
    /// The steps run in dependency order: license, setter wiring, engine, mixers, stream host,
    /// library, playlists, workspace, TTS sweep, auto-save. Any exception skips every remaining
    /// step, which is logged and the app keeps running.
    /// </summary>
    internal static async Task InitializeServicesAsync(IServiceProvider services)
    {
        try
        {
            var logger = services.GetRequiredService<ILogger<Program>>();
            var audioEngine = services.GetRequiredService<IAudioEngine>(); // Already registered in DI
            var playerManager = services.GetRequiredService<IPlayerManager>();
            var zoneManager = services.GetRequiredService<IZoneManager>();
            var matrixRouter = services.GetRequiredService<IMatrixRouter>();
            var playlistManager = services.GetRequiredService<IPlaylistManager>();
            var workspaceManager = services.GetRequiredService<IWorkspaceManager>();
            var settings = services.GetRequiredService<AppSettings>();

            // Verify the license, then log its status.
            var licenseManager = services.GetRequiredService<OBMENIA.Licensing.Services.LicenseManager>();
            // The license is checked first so that the gates wired below and the stream-host
            // predicate see a current status.
            await licenseManager.CheckLicenseAsync();
            logger.LogInformation("License status: {Status}", licenseManager.CurrentStatus?.Status);

            // Initialize audio engine on startup (load saved devices)
            logger.LogInformation("Initializing audio engine on startup...");

            // Wire scheduler into workspace manager (for fade timeouts)
            if (workspaceManager is WorkspaceManager wsMgr)
            {
                wsMgr.SetScheduler(services.GetRequiredService<IScheduler>());
            }

            // Wire settings and ducking into the managers
            var duckingCoordinator = services.GetRequiredService<DuckingCoordinator>();
            if (playerManager is PlayerManager pm)
            {
                pm.SetSettings(settings);
                pm.SetDuckingCoordinator(duckingCoordinator);
            }
            if (matrixRouter is MatrixRouter mr)
            {
                var concretePlayerManager = playerManager as PlayerManager;
                // The router gets the player manager's RefreshMicrophoneDucks as a callback, or
                // null when the player manager is not the concrete type.
                mr.SetDuckingCoordinator(duckingCoordinator, concretePlayerManager is not null ? concretePlayerManager.RefreshMicrophoneDucks : null);
            }
            if (zoneManager is ZoneManager zm)
            {
                zm.SetSettings(settings);
            }
            if (services.GetRequiredService<IJingleManager>() is OBMENIA.Audio.Managers.JingleManager jm)
            {
                jm.SetSettings(settings);
                jm.SetAgcGainLookup(services.GetRequiredService<OBMENIA.Audio.Dsp.PlayerAgcEngine>().GetCurrentGainDb);
            }

            // Wire the license predicates into the engine and managers.
            OBMENIA.Api.Endpoints.DevicesEndpoints.WireLicenseGates(
                audioEngine, zoneManager, playerManager,
                services.GetRequiredService<IJingleManager>(), licenseManager);

            // The engine must be initialized before the router builds mixers and before the stream
            // host starts.
            await audioEngine.InitializeAsync();
            logger.LogInformation("Audio engine initialized successfully");

            await matrixRouter.InitializeMixersAsync();
            logger.LogInformation("Matrix router initialized successfully");

            // Stream-zone host: register the license predicate before StartAsync.
            var streamZoneHost = services.GetRequiredService<IStreamZoneHost>();
            // The predicate is evaluated on each call rather than captured once, so a license
            // change takes effect without restarting the host.
            streamZoneHost.SetLicenseCheck(() => LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.Streaming));
            // Must run AFTER audioEngine.InitializeAsync()
            await streamZoneHost.StartAsync();
            logger.LogInformation("Stream zone host started");

            var mediaLibrary = services.GetRequiredService<OBMENIA.Media.Services.MediaLibrary>();
            await mediaLibrary.InitializeAsync();
            logger.LogInformation("Media library initialized");

            var sqlitePlaylistManager = services.GetRequiredService<OBMENIA.Media.Managers.SqlitePlaylistManager>();
            await sqlitePlaylistManager.InitializeAsync();
            logger.LogInformation("SQLite playlist manager initialized");

            // Auto-restore workspace if enabled.
            if (settings.RestoreWorkspaceOnStartup && !string.IsNullOrEmpty(settings.LastWorkspacePath))
            {
                var lastWorkspacePath = settings.LastWorkspacePath;
                if (System.IO.File.Exists(lastWorkspacePath))
                {
                    try
                    {
                        logger.LogInformation("Auto-restoring workspace from: {Path}", lastWorkspacePath);

                        var workspace = await workspaceManager.LoadAsync(lastWorkspacePath);

                        // Post-load playlist migration.
                        var migrator = services.GetRequiredService<PlaylistMigrator>();
                        // A true result means playlists were migrated. The playlist manager is
                        // re-initialized so it sees them, and the file is saved so the migration
                        // does not run again on the next start.
                        if (await migrator.MigrateIfNeededAsync(workspace))
                        {
                            // Migration changed the workspace — re-initialize the playlist
                            // manager and save before restoring.
                            await sqlitePlaylistManager.InitializeAsync();
                            await workspaceManager.SaveAsync(lastWorkspacePath);
                            logger.LogInformation("Migrated workspace from v1.0 to v2.0");
                        }

                        await workspaceManager.RestoreAsync(workspace);
                        logger.LogInformation("Auto-restore complete");

                        // Save migrated workspace if version was updated.
                        if (workspace.Version != "2.1")
                        {
                            await workspaceManager.SaveAsync(lastWorkspacePath);
                            logger.LogInformation("Saved workspace after restore migration (now v2.1)");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed restore is logged only. The TTS sweep and auto-save still run
                        // afterwards.
                        logger.LogError(ex, "Failed to auto-restore workspace from {Path}", lastWorkspacePath);
                    }
                }
                else
                {
                    logger.LogWarning("Cannot auto-restore workspace - file not found: {Path}", lastWorkspacePath);
                }
            }
            else if (settings.RestoreWorkspaceOnStartup)
            {
                logger.LogInformation("Auto-restore enabled but no last workspace path configured");
            }

            // Orphan TTS sweep — delete generated clips no jingle references.
            await MigrateLegacyTtsFilesAsync(services, logger);

            // Start auto-save if enabled
            if (settings.AutoSaveIntervalMinutes > 0)
            {
                if (workspaceManager is WorkspaceManager wsMgr2)
                {
                    wsMgr2.StartAutoSave(settings.AutoSaveIntervalMinutes);
                }
            }

            logger.LogInformation("Startup initialization complete");

            // Log the running build so the startup log header identifies which build is running.
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            var buildVersion = entryAssembly?.GetName().Version?.ToString(4) ?? "unknown";
            logger.LogInformation("=================================================");
            logger.LogInformation("  OBMENIA.Api Version: {Version}", buildVersion);
            logger.LogInformation("  Build Time:       {BuildTime}", "2026-11-19 17:09:42 UTC");
            logger.LogInformation("=================================================");
        }
        catch (Exception ex)
        {
            // The logger from the try block is out of scope here, so it is resolved again.
            var logger = services.GetRequiredService<ILogger<Program>>();
            logger.LogError(ex, "Failed to initialize audio engine on startup. The application will continue, but devices must be initialized via API.");
        }
    }

    // TTS sweep: generated voice clips in ApplicationData\OBMENIA\tts are GUID-named
    // (<32-hex-guid>.wav / .mp3). Any such file whose GUID no jingle references is an
    // orphan and is deleted.
    internal static async Task MigrateLegacyTtsFilesAsync(IServiceProvider services, ILogger logger)
    {
        try
        {
            var ttsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", "tts");
            // No tts folder means nothing to sweep.
            if (!Directory.Exists(ttsDir)) return;

            var jingleManager = services.GetRequiredService<IJingleManager>();
            var jingles = await jingleManager.GetAllAsync();
            // Ids use the "N" form: 32 hex digits without hyphens. The comparison ignores case, so
            // upper-case file names still match.
            var referenced = new HashSet<string>(
                jingles.Select(j => j.Id.ToString("N")), StringComparer.OrdinalIgnoreCase);

            var deleted = 0;
            // Only top-level .wav and .mp3 files are scanned; subfolders are not searched.
            foreach (var file in Directory.EnumerateFiles(ttsDir, "*.wav")
                         .Concat(Directory.EnumerateFiles(ttsDir, "*.mp3")))
            {
                // Only GUID-named files are considered.
                var nameWithoutExt = Path.GetFileNameWithoutExtension(file);
                // Names that are not a bare GUID are skipped, so other files in the folder are
                // never deleted.
                if (nameWithoutExt.Length != 32 || !Guid.TryParseExact(nameWithoutExt, "N", out _)) continue;
                if (referenced.Contains(nameWithoutExt)) continue;
                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex)
                {
                    // One failed delete is logged and the sweep continues with the next file.
                    logger.LogWarning(ex, "Failed to delete orphan TTS file {File}", file);
                }
            }
            if (deleted > 0)
                logger.LogInformation("Deleted {Count} orphan TTS WAV(s) from {Dir}", deleted, ttsDir);
        }
        catch (Exception ex)
        {
            // A failed sweep never affects startup.
            logger.LogWarning(ex, "Orphan TTS sweep failed");
        }
    }
}
