/*
 * Runs the app's system-level features on the shared ApiApp: licence, users and auth, settings,
 * first run, branding, discovery, update checks, AirPlay input players, process capture and
 * SoundMachine players. Routes that are open without a licence go over the test server's
 * HttpClient. Licensed routes go through Route, which runs the mapped handler behind
 * AuthMiddleware in a fresh request scope; with auth off, the caller counts as admin. Every test
 * shares one app. Tests that switch on AuthEnabled or replace licence predicates undo the change
 * in a finally block, and Unique keeps created names from colliding.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ManagedBass;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Endpoints;
using OBMENIA.Api.Services;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using OBMENIA.Stubs.LicenseServer;
using OBMENIA.Tests.AirPlay;
using OBMENIA.Tests.Api;

namespace OBMENIA.Tests.Jobs;

/// <summary>
/// Licence, auth, settings, first run, branding, discovery, update check, AirPlay, process capture and
/// SoundMachine jobs on the app as Program composes it. Open routes go over HTTP; licensed routes are
/// called behind the licence check (see <see cref="Route"/>).
/// </summary>
[Collection(nameof(ApiApp))]
public sealed class SystemJobTests(ApiApp app)
{
    /// <summary>
    /// Twenty seconds bounds each wait: reading the child process's output, polling for the update,
    /// and waiting for the AirPlay player's first sample.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Resolves from the app's root provider, so tests change the same services that the routes
    /// use.
    /// </summary>
    private T S<T>() where T : notnull => app.Services.GetRequiredService<T>();

    /// <summary>
    /// Appends eight hex digits of a new GUID, for example "admin-" followed by eight characters.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    // --- Licence routes ---

    [Fact]
    public async Task Licence_routes_report_status_pass_on_refusals_and_write_an_offline_request()
    {
        // With no licence installed, status reads "none". Activation and trial reach the
        // configured licence server, and the routes pass its refusal message through unchanged.
        var client = app.CreateClient();

        var status = await client.GetFromJsonAsync<JsonElement>("/api/license/status");
        var activate = await PostJson(client, "/api/license/activate", new { licenseKey = "ABCD-1234" });
        var trial = await PostJson(client, "/api/license/trial", new { });
        // Text that is not a licence file is refused with success false.
        var offline = await PostJson(client, "/api/license/offline/load", new { licFileContent = "not a licence file" });
        // Writing an offline request needs no licence; the generated content embeds the key.
        var request = await PostJson(client, "/api/license/offline/request", new { licenseKey = "ABCD-1234" });
        // With nothing installed, deactivation is a 400 with its own message.
        var deactivate = await client.PostAsync("/api/license/deactivate", null);

        Assert.Equal("none", status.GetProperty("status").GetString());
        Assert.False(activate.GetProperty("success").GetBoolean());
        Assert.Equal(LicenseServerStub.RefusalMessage, activate.GetProperty("message").GetString());
        Assert.False(trial.GetProperty("success").GetBoolean());
        Assert.Equal(LicenseServerStub.RefusalMessage, trial.GetProperty("message").GetString());
        Assert.False(offline.GetProperty("success").GetBoolean());
        Assert.Contains("ABCD-1234", request.GetProperty("content").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, deactivate.StatusCode);
        Assert.Equal("No license to deactivate.", (await deactivate.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Licence_routes_refuse_blank_keys_and_files()
    {
        var client = app.CreateClient();

        // A key made only of whitespace counts as blank.
        var activate = await client.PostAsJsonAsync("/api/license/activate", new { licenseKey = " " });
        var request = await client.PostAsJsonAsync("/api/license/offline/request", new { licenseKey = "" });
        var load = await client.PostAsJsonAsync("/api/license/offline/load", new { licFileContent = "" });

        Assert.Equal(HttpStatusCode.BadRequest, activate.StatusCode);
        Assert.Equal("License key is required.", (await activate.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        // Only the status of the empty offline request is checked; the message assertion that
        // follows belongs to the empty file load.
        Assert.Equal(HttpStatusCode.BadRequest, request.StatusCode);
        Assert.Equal("License file content is required.", (await load.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    // --- Users and auth ---

    [Fact]
    public async Task With_auth_enabled_an_admin_logs_in_and_out_and_a_bad_password_is_refused()
    {
        var admin = Unique("admin-");
        // Auth is still off here, so this anonymous route call acts as admin and may create an
        // admin user.
        Assert.Equal(201, (await Route("POST", "/api/users", new { username = admin, password = "pw1234", role = "Admin" })).Status);
        var client = app.CreateClient();
        try
        {
            // The setting is switched on through the route; from then on, route calls without
            // credentials are refused.
            var enable = await Route("PUT", "/api/settings", new { authEnabled = true });
            var wrong = await client.PostAsJsonAsync("/api/auth/login", new { username = admin, password = "wrong" });
            var token = (await PostJson(client, "/api/auth/login", new { username = admin, password = "pw1234" })).GetProperty("token").GetString();
            // The token reaches AuthMiddleware as a Bearer header, set by Route's prepare hook.
            var asAdmin = await Route("GET", "/api/users", token: token);
            var anonymous = await Route("GET", "/api/users");
            using var logout = new HttpRequestMessage(HttpMethod.Post, "/api/auth/logout") { Headers = { { "Authorization", "Bearer " + token } } };
            var loggedOut = await client.SendAsync(logout);

            Assert.True(enable.Body.GetProperty("authEnabled").GetBoolean());
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Equal(200, asAdmin.Status);
            Assert.Equal(401, anonymous.Status);
            Assert.Equal(HttpStatusCode.OK, loggedOut.StatusCode);
            // The same token is refused after logout, so logging out invalidates it on the server,
            // not just in the client.
            Assert.Equal(401, (await Route("GET", "/api/users", token: token)).Status);
        }
        finally
        {
            // Setting the field directly turns auth off without a signed-in admin, which the
            // settings route would now require.
            S<AppSettings>().AuthEnabled = false;
        }
    }

    [Fact]
    public async Task Admins_manage_users_roles_and_api_keys_and_an_operator_may_not()
    {
        var name = Unique("op-");
        // The role is sent in lower case and stored as "Operator", so role names are matched
        // without regard to case.
        var created = await Route("POST", "/api/users", new { username = name, password = "pw1234", role = "operator" });
        var id = created.Body.GetProperty("id").GetString();
        // Regenerating returns the full key once; the list route masks it with "...", while the
        // admin-only api-key route returns it whole.
        var key = (await Route("POST", $"/api/users/{id}/regenerate-key")).Body.GetProperty("apiKey").GetString()!;
        var listed = (await Route("GET", "/api/users")).Body.EnumerateArray().Single(u => u.GetProperty("id").GetString() == id);
        var full = await Route("GET", $"/api/users/{id}/api-key");
        var duplicate = await Route("POST", "/api/users", new { username = name, password = "pw1234", role = "Viewer" });
        // "pw" has two characters, below the four-character minimum.
        var shortPassword = await Route("POST", "/api/users", new { username = Unique("v-"), password = "pw", role = "Viewer" });
        var badRole = await Route("POST", "/api/users", new { username = Unique("v-"), password = "pw1234", role = "Root" });
        // Auth is switched on only after the setup calls, which relied on the admin identity that
        // auth off gives.
        S<AppSettings>().AuthEnabled = true;
        try
        {
            // The operator signs in by API key in the X-API-Key header, with no login.
            var operatorKey = ("X-API-Key", key);
            Assert.Equal(403, (await Route("GET", "/api/users", header: operatorKey)).Status);
            Assert.Equal(403, (await Route("PUT", "/api/settings", new { sampleRate = 44100 }, header: operatorKey)).Status);
            // Reading settings is allowed to an operator; changing them and listing users are not.
            Assert.Equal(200, (await Route("GET", "/api/settings", header: operatorKey)).Status);
        }
        finally
        {
            S<AppSettings>().AuthEnabled = false;
        }

        Assert.Equal("Operator", created.Body.GetProperty("role").GetString());
        Assert.Equal(key, full.Body.GetProperty("apiKey").GetString());
        Assert.Contains("...", listed.GetProperty("apiKey").GetString());
        Assert.Equal($"Username '{name}' already exists", duplicate.Body.GetString());
        Assert.Equal("Password must be at least 4 characters", shortPassword.Body.GetString());
        Assert.Equal(400, badRole.Status);
    }

    [Fact]
    public async Task An_unreadable_users_file_is_not_overwritten_by_the_next_change()
    {
        var path = Path.Combine(app.Home, Unique("users-") + ".json");
        File.WriteAllText(path, "{ not json");
        // Built on its own file, separate from the app's user store.
        var users = new UserManager(NullLogger<UserManager>.Instance, path);

        // Creating a user over an unreadable file throws instead of starting a new list, and the
        // file keeps its bytes.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateAsync(Unique("admin-"), "pw1234", UserRole.Admin));
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public async Task Workspace_assignments_limit_the_players_an_operator_sees()
    {
        var players = S<IPlayerManager>();
        var mine = await players.CreateAsync(new Player(Guid.NewGuid(), "Mine"));
        var other = await players.CreateAsync(new Player(Guid.NewGuid(), "Other"));
        var name = Unique("op-");
        await S<IUserManager>().CreateAsync(name, "pw1234", UserRole.Operator);
        // The assignment route runs with auth off, that is, as admin.
        await Route("PUT", "/api/workspace/assignments", new { assignments = new[] { new { username = name, assignedPlayerIds = new[] { mine.Id } } } });
        S<AppSettings>().AuthEnabled = true;
        try
        {
            // The login response already lists the operator's assigned players.
            var login = await PostJson(app.CreateClient(), "/api/auth/login", new { username = name, password = "pw1234" });
            var seen = await Route("GET", "/api/players", token: login.GetProperty("token").GetString());

            Assert.Equal([mine.Id], login.GetProperty("user").GetProperty("assignedPlayerIds").EnumerateArray().Select(e => e.GetGuid()));
            // Although other players exist in the shared app, the operator's player list holds
            // only the assigned one.
            Assert.Equal(["Mine"], seen.Body.EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        }
        finally
        {
            S<AppSettings>().AuthEnabled = false;
            // Clearing the assignments and deleting both players returns the shared app to its
            // earlier state.
            await S<IWorkspaceManager>().SetAssignmentsAsync([]);
            await players.DeleteAsync(mine.Id);
            await players.DeleteAsync(other.Id);
        }
    }

    [Fact]
    public async Task Reset_auth_starts_the_api_with_auth_off_whatever_the_settings_file_says()
    {
        // A throwaway home directory whose settings file turns auth on, so the flag must override
        // the file.
        var home = Directory.CreateTempSubdirectory("obmenia-reset-").FullName;
        var config = Directory.CreateDirectory(Path.Combine(home, ".config", "OBMENIA")).FullName;
        File.WriteAllText(Path.Combine(config, "user-settings.json"), """{"AppSettings":{"AuthEnabled":true,"DiscoveryPort":0}}""");
        // Starts the built API assembly as a child process with --reset-auth on port 0, letting
        // the OS pick a free port.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "OBMENIA.Api.dll"), "--reset-auth", "--urls", "http://127.0.0.1:0"])
        {
            RedirectStandardOutput = true, WorkingDirectory = home,
        };
        // ApiApp.LoopbackEnvironment supplies the environment for this home directory and URL.
        foreach (var (variable, value) in ApiApp.LoopbackEnvironment(home, "http://127.0.0.1:9/"))
            start.Environment[variable] = value;
        using var api = Process.Start(start)!;
        try
        {
            var output = new StringBuilder();
            string? line, url = null;
            // Reads stdout line by line until the "Now listening on:" line appears. Each read
            // times out after Wait with a TimeoutException. If output ends first, url stays null
            // and the Uri constructor throws.
            while (url is null && (line = await api.StandardOutput.ReadLineAsync().WaitAsync(Wait)) is not null)
                url = Regex.Match(output.AppendLine(line).ToString(), @"Now listening on: (\S+)") is { Success: true } m ? m.Groups[1].Value : null;
            using var client = new HttpClient { BaseAddress = new Uri(url!) };

            var status = await client.GetFromJsonAsync<JsonElement>("/api/auth/status");

            Assert.Contains("[AUTH] Auth has been reset", output.ToString());
            Assert.False(status.GetProperty("authEnabled").GetBoolean());
        }
        finally
        {
            // The process tree is killed and its exit awaited before the home directory is
            // deleted.
            api.Kill(entireProcessTree: true);
            await api.WaitForExitAsync();
            Directory.Delete(home, recursive: true);
        }
    }

    // --- Settings, first run, branding and discovery ---

    [Fact]
    public async Task Settings_update_is_saved_renames_the_discovery_name_and_asks_for_a_restart_when_exposure_changes()
    {
        var settings = S<AppSettings>();
        // Snapshot of the three values this test changes, restored together in the finally block.
        var before = (settings.ExposeToLocalNetwork, settings.InstanceName, settings.DefaultCrossfadeDuration);
        // The variable is set only for the duration of this test and cleared in finally.
        Environment.SetEnvironmentVariable("OBMENIA_BIND_HOST", "127.0.0.1");
        try
        {
            // The name is sent padded and read back as "Lobby", so the update trims it.
            var put = await Route("PUT", "/api/settings", new { instanceName = " Lobby ", exposeToLocalNetwork = true, defaultCrossfadeDuration = 3f });
            var read = await Route("GET", "/api/settings");
            var network = await Route("GET", "/api/settings/network-info");
            // The open discovery route reports the new name at once.
            var discovery = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/discovery/info");

            Assert.Equal(200, put.Status);
            Assert.Equal("Lobby", read.Body.GetProperty("instanceName").GetString());
            Assert.Equal(3f, read.Body.GetProperty("defaultCrossfadeDuration").GetSingle());
            // Exposure to the network changed, so the network info reports that a restart is
            // needed.
            Assert.True(network.Body.GetProperty("restartRequired").GetBoolean());
            Assert.Equal("Lobby", discovery.GetProperty("instanceName").GetString());
            // The update is written to user-settings.json under the app's home directory.
            Assert.Contains("Lobby", File.ReadAllText(Path.Combine(app.Home, ".config", "OBMENIA", "user-settings.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBMENIA_BIND_HOST", null);
            (settings.ExposeToLocalNetwork, settings.InstanceName, settings.DefaultCrossfadeDuration) = before;
        }
    }

    [Fact]
    public async Task Settings_update_refuses_out_of_range_values_and_dotted_names_and_changes_nothing()
    {
        var before = S<AppSettings>().SampleRate;

        // 7999 is one below the 8000 Hz lower bound.
        var rate = await Route("PUT", "/api/settings", new { sampleRate = 7999 });
        var name = await Route("PUT", "/api/settings", new { instanceName = "a.b" });
        // A valid field before a refused one is not applied either.
        var port = await Route("PUT", "/api/settings", new { sampleRate = 8000, apiPort = 80 });

        Assert.Equal("Sample rate must be between 8000 and 192000 Hz", rate.Body.GetString());
        Assert.Equal("Instance name cannot contain '.'.", name.Body.GetString());
        // Only the port error is reported. SampleRate still equals the value read before, not
        // 8000, so validation rejects the whole update before any field is applied.
        Assert.Equal("API port must be between 1024 and 65535", port.Body.GetString());
        Assert.Equal(before, S<AppSettings>().SampleRate);
    }

    [Fact]
    public async Task First_run_empty_mode_usage_consent_and_demo_mode_over_the_setup_routes()
    {
        var client = app.CreateClient();
        try
        {
            // Empty mode completes first run without creating zones.
            var empty = await PostJson(client, "/api/setup/first-run", new { mode = "Empty" });
            var consent = await client.PostAsJsonAsync("/api/setup/usage-consent", new { consent = true });
            var status = await client.GetFromJsonAsync<JsonElement>("/api/setup/status");
            var demo = await PostJson(client, "/api/setup/demo", new { });

            Assert.Equal(0, empty.GetProperty("zonesCreated").GetInt32());
            Assert.Equal(HttpStatusCode.NoContent, consent.StatusCode);
            Assert.True(status.GetProperty("firstRunCompleted").GetBoolean());
            Assert.True(status.GetProperty("usageDataConsent").GetBoolean());
            Assert.True(demo.GetProperty("zonesCreated").GetInt32() > 0);
            Assert.NotEmpty(demo.GetProperty("playersCreated").EnumerateArray());
            // Unlicensed, the demo players are created but playback refuses to start them.
            Assert.Equal(0, demo.GetProperty("playersStarted").GetInt32());
            // Each demo warning ends with the playback licence message, one per player that could
            // not start.
            Assert.All(demo.GetProperty("warnings").EnumerateArray(), w => Assert.EndsWith(PlayerManager.PlaybackLicenseMessage, w.GetString()));
        }
        finally
        {
            // Starting a new workspace removes the demo zones and players so they do not leak into
            // other tests.
            await S<IWorkspaceManager>().NewAsync();
        }
    }

    [Fact]
    public async Task First_run_refuses_an_unknown_mode_and_with_auth_on_an_anonymous_caller()
    {
        var client = app.CreateClient();

        // "full" is not a known mode and gets 400.
        var bogus = await client.PostAsJsonAsync("/api/setup/first-run", new { mode = "full" });
        S<AppSettings>().AuthEnabled = true;
        try
        {
            // With auth on, an anonymous first-run call gets 401.
            var anonymous = await client.PostAsJsonAsync("/api/setup/first-run", new { mode = "empty" });

            Assert.Equal(HttpStatusCode.BadRequest, bogus.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }
        finally
        {
            S<AppSettings>().AuthEnabled = false;
        }
    }

    [Fact]
    public async Task Branding_and_discovery_info_answer_without_licence_or_login_with_auth_on()
    {
        var settings = S<AppSettings>();
        var client = app.CreateClient();
        // Auth is switched on to show that these two routes need neither login nor licence.
        settings.AuthEnabled = true;
        try
        {
            var branding = await client.GetFromJsonAsync<JsonElement>("/api/branding");
            var discovery = await client.GetFromJsonAsync<JsonElement>("/api/discovery/info");

            Assert.Equal("OBMENIA", branding.GetProperty("appShortName").GetString());
            // The discovery info mirrors the live settings, including the authEnabled flag just
            // set.
            Assert.Equal(settings.InstanceId, discovery.GetProperty("instanceId").GetString());
            Assert.Equal(settings.ApiPort, discovery.GetProperty("apiPort").GetInt32());
            Assert.True(discovery.GetProperty("authEnabled").GetBoolean());
        }
        finally
        {
            settings.AuthEnabled = false;
        }
    }

    // --- Update check ---

    [Fact]
    public async Task Update_check_reads_the_manifest_and_the_route_reports_the_newer_version()
    {
        // A minimal web server on an ephemeral loopback port serves the update manifest the
        // checker fetches.
        var web = WebApplication.CreateSlimBuilder();
        web.Logging.ClearProviders();
        web.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = web.Build();
        server.MapGet("/update.json", () => Results.Text("""{"version":"99.1.0.0","downloadUrl":"http://127.0.0.1:9/setup.exe","changelog":"New"}""", "application/json"));
        await server.StartAsync();
        // The route reads this shared UpdateState; the checker built here writes into it.
        var state = S<UpdateState>();
        // The checker gets its own AppSettings pointing at the local manifest, so the app's
        // settings are left untouched.
        using var checker = new UpdateCheckService(state, NullLogger<UpdateCheckService>.Instance,
            new AppSettings { UpdateManifestUrl = server.Urls.First() + "/update.json" });
        // The check runs in the background after start, so the test polls the route instead of
        // awaiting a result.
        await checker.StartAsync(CancellationToken.None);
        try
        {
            var client = app.CreateClient();
            JsonElement update;
            var deadline = DateTime.UtcNow + Wait;
            // Polls every 250 ms until an update is reported or Wait runs out. After a timeout,
            // the version assertion fails.
            do
            {
                await Task.Delay(250);
                update = await client.GetFromJsonAsync<JsonElement>("/api/system/update");
            } while (!update.GetProperty("isUpdateAvailable").GetBoolean() && DateTime.UtcNow < deadline);

            Assert.Equal("99.1.0.0", update.GetProperty("latestVersion").GetString());
            Assert.Equal("New", update.GetProperty("changelog").GetString());
            Assert.NotNull(update.GetProperty("lastChecked").GetString());
        }
        finally
        {
            await checker.StopAsync(CancellationToken.None);
            // Clearing the state keeps the reported update from showing up in other tests.
            state.Update(null, false);
        }
    }

    [Fact]
    public async Task Update_versions_compare_numerically_and_download_needs_an_admin_and_an_update()
    {
        // With auth off but no update recorded, a download is a 400.
        var download = await app.CreateClient().PostAsync("/api/system/update/download", null);
        S<AppSettings>().AuthEnabled = true;
        HttpResponseMessage anonymous;
        try { anonymous = await app.CreateClient().PostAsync("/api/system/update/download", null); }
        finally { S<AppSettings>().AuthEnabled = false; }

        Assert.Equal(HttpStatusCode.BadRequest, download.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        // Parts compare as numbers: 10 beats 9, although comparing the strings would rank "1.10"
        // below "1.9".
        Assert.True(UpdateCheckService.IsNewerVersion("1.10.0.0", "1.9.0.0"));
        // A three-part version is not newer than the same version with a trailing .0.
        Assert.False(UpdateCheckService.IsNewerVersion("1.2.5", "1.2.5.0"));
        // An unparseable version is never reported as newer.
        Assert.False(UpdateCheckService.IsNewerVersion("next", "1.0.0.0"));
    }

    // --- AirPlay input players ---

    [Fact]
    public async Task AirPlay_player_receives_a_senders_audio_through_its_receiver()
    {
        var players = S<IPlayerManager>();
        var settings = S<AppSettings>();
        // Playback, the AirPlay feature and a limit of one input are opened here. RewireLicence in
        // the finally block puts back the app's own predicates.
        players.SetPlaybackLicenseCheck(() => true);
        players.SetAirPlayLicenseCheck(() => true);
        players.SetAirPlayLimit(() => 1);
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "Lounge") { Type = SourceType.AirPlay });
        // Picks the first TCP port in the configured RTSP range that is free now; the test expects
        // the player's receiver to listen there.
        var port = Enumerable.Range(settings.AirPlayRtspPortStart, settings.AirPlayRtspPortCount).First(IsFree);
        try
        {
            await players.PlayAsync(player.Id);
            // An ephemeral loopback UDP port, given to the receiver as both the control and timing
            // port.
            using var control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var sender = new AirPlayReceiverTests.RtspSender(port);
            // The s= line names the session "Test Sender", which becomes the player's sender name.
            // The fmtp line matches the one the ALAC decoder test parses.
            var sdp = "v=0\r\no=iTunes 1 0 IN IP4 127.0.0.1\r\ns=Test Sender\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n"
                + "m=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\na=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100\r\n";
            Assert.Equal(200, (await sender.RequestAsync("ANNOUNCE", "application/sdp", Encoding.UTF8.GetBytes(sdp))).Status);
            var clientPort = ((IPEndPoint)control.Client.LocalEndPoint!).Port;
            var setup = await sender.RequestAsync("SETUP", headers:
                $"Transport: RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={clientPort};timing_port={clientPort}");
            // The receiver's RTP audio port is read from the server_port field of the SETUP
            // reply's Transport header.
            var audioPort = int.Parse(setup.Headers["Transport"].Split(';').Single(p => p.StartsWith("server_port="))["server_port=".Length..]);
            Assert.Equal(200, (await sender.RequestAsync("RECORD")).Status);

            // Half-scale samples, enough packets to fill the receiver's default two-second latency.
            var frame = AlacTestFrames.Uncompressed(Enumerable.Repeat((short)16384, 704).ToArray());
            using var audio = new UdpClient();
            // 270 packets of 352 frames are 95,040 frames, about 2.16 s at 44,100 Hz, which covers
            // the two-second latency.
            for (ushort seq = 0; seq < 270; seq++)
            {
                await audio.SendAsync(AirPlayReceiverTests.RtpAudio(seq, frame), new IPEndPoint(IPAddress.Loopback, audioPort));
                // A 2 ms pause after every sixteenth packet (sequence numbers 15, 31 and so on)
                // spaces out the burst.
                if (seq % 16 == 15) await Task.Delay(2);
            }

            // 16384 out of the 32768 full scale of a 16-bit sample is 0.5 as a float.
            Assert.Equal(0.5f, await FirstSampleAsync(players.GetPlayerSourceHandles(player.Id).Single()));
            Assert.Equal("Test Sender", player.AirPlaySenderName);
            Assert.Equal(AirPlaySessionState.Connected, player.AirPlaySessionState);
        }
        finally
        {
            await players.StopAsync(player.Id);
            await players.DeleteAsync(player.Id);
            RewireLicence();
        }
    }

    [Fact]
    public async Task AirPlay_players_stay_behind_the_airplay_feature_and_the_input_limit()
    {
        var players = S<IPlayerManager>();
        // Called before any predicate is opened, so the route sees the app's unlicensed gates and
        // answers 403.
        var route = await Route("POST", "/api/players", new { name = "Air", type = "AirPlay" });
        players.SetPlaybackLicenseCheck(() => true);
        players.SetAirPlayLimit(() => 1);
        // This player fills the limit of one, so the next AirPlay player is refused with the limit
        // message.
        var first = await players.CreateAsync(new Player(Guid.NewGuid(), "Air 1") { Type = SourceType.AirPlay });
        try
        {
            var overLimit = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                players.CreateAsync(new Player(Guid.NewGuid(), "Air 2") { Type = SourceType.AirPlay }));
            // The feature predicate is the app's own again: no licence, no AirPlay feature.
            RewireLicence();
            // Only playback is opened again; the AirPlay feature check stays the app's own, so
            // starting the player fails and records LicenseRevoked.
            players.SetPlaybackLicenseCheck(() => true);
            var unlicensed = await Assert.ThrowsAsync<InvalidOperationException>(() => players.PlayAsync(first.Id));

            Assert.Equal(403, route.Status);
            Assert.Equal(LicenseLimits.AirPlayLimitMessage(1), overLimit.Message);
            Assert.Equal(PlayerManager.AirPlayLicenseMessage, unlicensed.Message);
            Assert.Equal(StopReason.LicenseRevoked, first.LastStopReason);
        }
        finally
        {
            await players.DeleteAsync(first.Id);
            RewireLicence();
        }
    }

    // --- Audio processes and process capture ---

    [Fact]
    public async Task Process_capture_player_is_reported_unsupported_off_windows_and_detach_clears_its_process()
    {
        var capture = S<IProcessLoopbackCapture>();
        var players = S<IPlayerManager>();
        players.SetPlaybackLicenseCheck(() => true);
        // Both the playback and process-loopback checks are opened, so the only thing left to fail
        // is the platform check.
        players.SetProcessLoopbackLicenseCheck(() => true);
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "App") { Type = SourceType.ProcessLoopback, ProcessName = "Player.exe" });
        try
        {
            var play = await Assert.ThrowsAsync<PlatformNotSupportedException>(() => players.PlayAsync(player.Id));
            // Detaching clears ProcessName on the same Player instance the test holds.
            var detach = await Route("DELETE", $"/api/players/{player.Id}/attach-process");

            Assert.False(capture.IsSupported);
            Assert.Empty(capture.EnumerateProcesses());
            Assert.Equal("Process loopback requires Windows 10 build 19041 or later.", play.Message);
            Assert.Equal(204, detach.Status);
            Assert.Null(player.ProcessName);
        }
        finally
        {
            await players.DeleteAsync(player.Id);
            RewireLicence();
        }
    }

    [Fact]
    public async Task Process_list_create_and_start_stay_behind_the_process_loopback_licence()
    {
        var players = S<IPlayerManager>();
        // Both routes run under the app's unlicensed gates and answer 403.
        var list = await Route("GET", "/api/audio/processes");
        var create = await Route("POST", "/api/players", new { name = "App", type = "ProcessLoopback", processTarget = "Player.exe" });
        players.SetPlaybackLicenseCheck(() => true);
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "App") { Type = SourceType.ProcessLoopback, ProcessName = "Player.exe" });
        try
        {
            // Playback is opened but the process-loopback check is not, so starting reports the
            // licence message rather than the platform one.
            var play = await Assert.ThrowsAsync<InvalidOperationException>(() => players.PlayAsync(player.Id));

            Assert.Equal(403, list.Status);
            Assert.Equal(403, create.Status);
            Assert.Equal(PlayerManager.ProcessLoopbackLicenseMessage, play.Message);
            Assert.Equal(StopReason.LicenseRevoked, player.LastStopReason);
        }
        finally
        {
            await players.DeleteAsync(player.Id);
            RewireLicence();
        }
    }

    // --- SoundMachine accounts and players ---

    [Fact]
    public async Task SoundMachine_off_windows_lists_no_accounts_refuses_new_ones_and_its_players_report_it_unavailable()
    {
        var players = S<IPlayerManager>();
        // These calls run before any predicate changes: the list is empty, and adding an account
        // or fetching mixes returns the platform message as the body.
        var list = await Route("GET", "/api/soundmachine/accounts");
        var add = await Route("POST", "/api/soundmachine/accounts", new { username = "u", password = "p" });
        var mixes = await Route("GET", $"/api/soundmachine/accounts/{Guid.NewGuid()}/mixes");
        players.SetPlaybackLicenseCheck(() => true);
        players.SetSoundMachineLicenseCheck(() => true);
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "SM") { Type = SourceType.SoundMachine, SoundMachineAccountId = Guid.NewGuid() });
        try
        {
            // With both licence checks opened, starting fails because the source is unavailable on
            // this platform.
            var play = await Assert.ThrowsAsync<InvalidOperationException>(() => players.PlayAsync(player.Id));

            Assert.Empty(list.Body.EnumerateArray());
            Assert.Equal("SoundMachine is not available on this platform", add.Body.GetString());
            Assert.Equal("SoundMachine is not available on this platform", mixes.Body.GetString());
            Assert.Equal(PlayerManager.SoundMachineUnavailableMessage, play.Message);
        }
        finally
        {
            await players.DeleteAsync(player.Id);
            RewireLicence();
        }
    }

    [Fact]
    public async Task SoundMachine_players_and_sign_in_stay_behind_the_licence()
    {
        var players = S<IPlayerManager>();
        var create = await Route("POST", "/api/players", new { name = "SM", type = "SoundMachine", soundMachineAccountId = Guid.NewGuid(), soundMachineSourceKind = "Mix" });
        // The broker goes through the app's LicenseManager; without a licence, session creation
        // fails with LICENSE_INVALID instead of throwing.
        var broker = await new LicenseServerSmBroker(S<LicenseManager>()).CreateSessionAsync("u", "p", CancellationToken.None);
        players.SetPlaybackLicenseCheck(() => true);
        // Only playback is opened, so the SoundMachine licence check refuses the start and records
        // LicenseRevoked.
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "SM") { Type = SourceType.SoundMachine });
        try
        {
            var play = await Assert.ThrowsAsync<InvalidOperationException>(() => players.PlayAsync(player.Id));

            Assert.Equal(403, create.Status);
            Assert.False(broker.Success);
            Assert.Equal("LICENSE_INVALID", broker.ErrorCode);
            Assert.Equal(PlayerManager.SoundMachineLicenseMessage, play.Message);
            Assert.Equal(StopReason.LicenseRevoked, player.LastStopReason);
        }
        finally
        {
            await players.DeleteAsync(player.Id);
            RewireLicence();
        }
    }

    // --- Helpers ---

    /// <summary>
    /// Calls a route behind the licence check: the handler as Program maps it, after the app's own
    /// AuthMiddleware, on a request scope of the running app. Auth off: the caller is the admin.
    /// </summary>
    private Task<(int Status, JsonElement Body)> Route(string method, string path, object? body = null,
        string? token = null, (string Name, string Value)? header = null) =>
        Routes.CallAsync(app.Services, method, path, body, request =>
        {
            // Headers are added before AuthMiddleware reads them, so a token or API key here
            // decides who the caller is.
            if (token is not null) request.Headers.Authorization = "Bearer " + token;
            if (header is { } h) request.Headers[h.Name] = h.Value;
        });

    /// <summary>
    /// Puts back the app's own licence gates on the engine, zones, players and jingles, replacing
    /// predicates the tests set.
    /// </summary>
    private void RewireLicence() => DevicesEndpoints.WireLicenseGates(S<IAudioEngine>(), S<IZoneManager>(),
        S<IPlayerManager>(), S<IJingleManager>(), S<LicenseManager>());

    /// <summary>
    /// The body is parsed whatever the status, so refusals can be checked through their JSON.
    /// </summary>
    private static async Task<JsonElement> PostJson(HttpClient client, string url, object body) =>
        await (await client.PostAsJsonAsync(url, body)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Binding succeeds only if no socket holds the port; the socket is then disposed, so the
    /// answer holds only for the moment of the check.
    /// </summary>
    private static bool IsFree(int port)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try { socket.Bind(new IPEndPoint(IPAddress.Any, port)); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>The first non-silent float sample the player's source stream carries.</summary>
    private static async Task<float> FirstSampleAsync(int handle)
    {
        // 16384 bytes hold 4096 float samples per read.
        var native = Marshal.AllocHGlobal(16384);
        try
        {
            for (var deadline = DateTime.UtcNow + Wait; DateTime.UtcNow < deadline; await Task.Delay(50))
            {
                // ChannelGetData returns a byte count, or -1 on failure, which Math.Max turns into
                // an empty read. For example, 16384 bytes give 4096 floats.
                var samples = new float[Math.Max(0, Bass.ChannelGetData(handle, native, 16384)) / sizeof(float)];
                Marshal.Copy(native, samples, 0, samples.Length);
                // Returns the first non-zero sample; otherwise it reads again every 50 ms until
                // Wait runs out and then returns 0.
                if (samples.FirstOrDefault(s => s != 0) is var sample and not 0) return sample;
            }
            return 0;
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }
    }
}
