/*
 * Hosts the full API in-process for integration tests, using a fresh temporary HOME and loopback
 * addresses for every remote service. InitializeAsync starts a licence server stub and sets the
 * environment variables the app reads before it builds. The fixture is shared and run without
 * parallel tests, because HOME and the other variables belong to the whole process. Its teardown
 * releases the audio devices first, then the licence stub, then restores HOME, clears the other
 * variables and deletes the temp folder. The tests here check health, docs, licence gating and
 * three ways a caller can log in.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Stubs.LicenseServer;

namespace OBMENIA.Tests.Api;

/// <summary>
/// The API as Program composes it, on a clean HOME with every remote endpoint on loopback.
/// Runs alone: HOME is process-wide.
/// </summary>
public sealed class ApiApp : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// Saves the caller's HOME so the explicit IAsyncLifetime teardown can put it back.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _tempHome = Directory.CreateTempSubdirectory("obmenia-home-").FullName;
    private LicenseServerStub? _licenseServer;
    private bool _stopped;

    public string Home => _tempHome;

    /// <summary>Answers the cloud TTS providers' named clients (AzureTts, ElevenLabsTts); unset: 503.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage>? CloudTts { get; set; }

    /// <summary>
    /// Swaps the primary handler of both named cloud TTS clients, so their requests never leave the
    /// process.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureTestServices(services =>
    {
        foreach (var name in new[] { "AzureTts", "ElevenLabsTts" })
            services.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(() => new ReplyHandler(this));
    });

    private sealed class ReplyHandler(ApiApp app) : HttpMessageHandler
    {
        /// <summary>
        /// Reads `CloudTts` on every request, so a test can change the reply between calls; while
        /// it is null, each request gets 503.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(app.CloudTts?.Invoke(request) ?? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }

    /// <summary>
    /// Has to finish before the host is first built, because the app reads these variables when it
    /// starts.
    /// </summary>
    public async Task InitializeAsync()
    {
        _licenseServer = await LicenseServerStub.StartAsync();
        foreach (var (name, value) in LoopbackEnvironment(_tempHome, _licenseServer.BaseUrl))
            Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>The README's start settings: clean HOME, every remote endpoint on loopback.</summary>
    internal static IEnumerable<(string, string?)> LoopbackEnvironment(string home, string licenseServer) =>
    [
        ("HOME", home),
        ("XDG_CONFIG_HOME", null),
        ("XDG_DATA_HOME", null),
        ("OBMENIA_LICENSE_API", licenseServer),
        ("AppSettings__InternetProbeTargets", "127.0.0.1:9"),
        ("AppSettings__UpdateManifestUrl", "http://127.0.0.1:9/update.json"),
        ("OBMENIA_UKRAINEALARM_API", "http://127.0.0.1:9/"),
    ];

    /// <summary>Stops the app; its audio devices are let go as a process exit lets them go, for the next app in this process.</summary>
    public override async ValueTask DisposeAsync()
    {
        // Makes a second call do nothing, since the IAsyncLifetime teardown calls this method and
        // the base class may call it too.
        if (_stopped) return;
        _stopped = true;
        // Audio is released before the host is disposed, router before engine, so the next app
        // started in this process can open the same devices.
        await ReleaseAudioAsync(Services);
        await base.DisposeAsync();
    }

    internal static async Task ReleaseAudioAsync(IServiceProvider services)
    {
        await services.GetRequiredService<IMatrixRouter>().ShutdownAsync();
        await services.GetRequiredService<IAudioEngine>().ShutdownAsync();
    }

    /// <summary>
    /// The order matters: stop the app, stop the licence stub, restore HOME, then clear the rest.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        if (_licenseServer is not null) await _licenseServer.DisposeAsync();
        Environment.SetEnvironmentVariable("HOME", _home);
        // Skip(1) leaves out HOME, which was just restored to its saved value instead of being
        // cleared. The empty arguments are only there to produce the list of names.
        foreach (var (name, _) in LoopbackEnvironment("", "").Skip(1))
            Environment.SetEnvironmentVariable(name, null);
        // An IOException while deleting is ignored, so teardown does not fail if a file is still
        // held open.
        try { Directory.Delete(_tempHome, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// All classes using this fixture run one after another, because they share one app and
/// process-wide environment variables.
/// </summary>
[CollectionDefinition(nameof(ApiApp), DisableParallelization = true)]
public sealed class ApiAppCollection : ICollectionFixture<ApiApp>;

[Collection(nameof(ApiApp))]
public sealed class ApiAppTests(ApiApp app)
{
    /// <summary>
    /// The database file must appear under the temp HOME's .config folder, which shows that the
    /// HOME override reached the app.
    /// </summary>
    [Fact]
    public async Task Starts_and_serves_health_docs_and_licence_status()
    {
        var client = app.CreateClient();

        var health = await client.GetFromJsonAsync<JsonElement>("/health");
        var openApi = await client.GetStringAsync("/openapi/v1.json");
        var scalar = await client.GetAsync("/scalar/v1");
        var licence = await client.GetFromJsonAsync<JsonElement>("/api/license/status");

        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Contains("\"/api/zones\"", openApi);
        Assert.Equal(HttpStatusCode.OK, scalar.StatusCode);
        Assert.Equal("none", licence.GetProperty("status").GetString());
        Assert.True(File.Exists(Path.Combine(app.Home, ".config", "OBMENIA", "obmenia.db")));
    }

    /// <summary>
    /// With no licence, a licensed route answers 403 and a JSON body with error "license_required"
    /// and the current licence status.
    /// </summary>
    [Fact]
    public async Task Licensed_routes_answer_license_required_without_a_licence()
    {
        var response = await app.CreateClient().GetAsync("/api/zones");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("license_required", body.GetProperty("error").GetString());
        Assert.Equal("none", body.GetProperty("status").GetString());
    }

    /// <summary>
    /// The random suffix on the username avoids clashes with users created earlier in the shared
    /// database.
    /// </summary>
    [Fact]
    public async Task With_auth_on_callers_are_known_by_session_token_api_key_header_or_query()
    {
        var settings = app.Services.GetRequiredService<AppSettings>();
        var users = app.Services.GetRequiredService<IUserManager>();
        var user = await users.CreateAsync("op-" + Guid.NewGuid().ToString("N")[..8], "secret", UserRole.Operator);
        var apiKey = await users.RegenerateApiKeyAsync(user!.Id);
        var client = app.CreateClient();
        // AuthEnabled is changed on the shared settings singleton, so the finally block turns it
        // off again for the other tests that use this fixture.
        settings.AuthEnabled = true;
        try
        {
            var login = await client.PostAsJsonAsync("/api/auth/login", new { username = user.Username, password = "secret" });
            var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();

            // The same status URL is called each time; only the credential changes: none, a bearer
            // session token, an X-API-Key header, an apiKey query parameter, and a wrong key.
            Assert.False(await LoggedInAsync(client, "/api/auth/status"));
            Assert.Equal("Operator", await RoleAsync(client, "/api/auth/status", ("Authorization", "Bearer " + token)));
            Assert.Equal("Operator", await RoleAsync(client, "/api/auth/status", ("X-API-Key", apiKey!)));
            Assert.Equal("Operator", await RoleAsync(client, "/api/auth/status?apiKey=" + apiKey));
            Assert.False(await LoggedInAsync(client, "/api/auth/status", ("X-API-Key", "obmenia_wrong")));
        }
        finally
        {
            settings.AuthEnabled = false;
        }
    }

    /// <summary>
    /// Sends a GET with at most one extra header and returns the parsed JSON body whatever the
    /// status code. TryAddWithoutValidation sends values such as "Bearer …" exactly as given.
    /// </summary>
    private static async Task<JsonElement> StatusAsync(HttpClient client, string url, (string Name, string Value)? header)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (header is { } h) request.Headers.TryAddWithoutValidation(h.Name, h.Value);
        using var response = await client.SendAsync(request);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<bool> LoggedInAsync(HttpClient client, string url, (string, string)? header = null) =>
        (await StatusAsync(client, url, header)).GetProperty("loggedIn").GetBoolean();

    private static async Task<string?> RoleAsync(HttpClient client, string url, (string, string)? header = null) =>
        (await StatusAsync(client, url, header)).GetProperty("user").GetProperty("role").GetString();
}
