/*
 * Exercises jingles, text-to-speech, the scheduler and prayer times through the routes Program
 * maps, the MCP pipe and services resolved from the shared ApiApp container. Most tests make every
 * call first, keep the results in locals and assert them together at the end. The container,
 * AppSettings, the CloudTts hook and the TTS key store are shared across the collection, so tests
 * that change them put them back in finally blocks. Stage builds a zone, a playlist and a player
 * playing into that zone, and removes them on disposal. CallAsync, CreateTaskAsync and TaskAsync
 * wrap the route calls.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Api.Endpoints;
using OBMENIA.Api.Tts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Services;
using OBMENIA.Tests.Api;
using OBMENIA.Tests.Audio;

namespace OBMENIA.Tests.Jobs;

/// <summary>
/// Jingles, text-to-speech, the scheduler and prayer times on the app as Program composes it. Routes
/// run as mapped (binding, handler, result) behind the licence gate: the auth middleware, then the
/// endpoint. Tests that play set the playback predicates; <see cref="ApiApp.CloudTts"/> answers the
/// cloud TTS providers.
/// </summary>
[Collection(nameof(ApiApp))]
public sealed class JingleTtsSchedulerJobTests(ApiApp app)
{
    /// <summary>
    /// Base date for Utc(); it is the same day the prayer tests request, 2024-06-21.
    /// </summary>
    private static readonly DateTime Solstice = new(2024, 6, 21);

    /// <summary>
    /// Shows one jingle ducking the music on a player and then, through the MCP tool, on a zone.
    /// </summary>
    [Fact]
    public async Task A_wav_jingle_is_created_updated_played_over_players_and_zones_with_ducking_and_deleted()
    {
        var jingles = Get<IJingleManager>();
        await using var stage = await Stage.StartAsync(app);
        // A quiet tone, so the ducked peak measured later is mostly the music at its ducked level.
        var wav = AudioRig.WriteSine(Path.Combine(stage.Dir, "ding.wav"), 1.5, 0.02f, 880);

        var created = await CallAsync("POST", "/api/jingles", new { name = "Ding", filePath = wav });
        var id = created.Body.GetProperty("id").GetGuid();
        // A zero fade lets the music reach its ducked level before the 300 ms wait in PeakAsync
        // samples it.
        var updated = await CallAsync("PUT", $"/api/jingles/{id}", new { name = "Ding dong", duckLevel = 0.1, fadeDurationMs = 0 });
        // Baseline peak of the music alone; every later peak is compared as a fraction of it.
        var before = await stage.PeakAsync();
        var played = await CallAsync("POST", $"/api/jingles/{id}/play", new { targetType = "Players", targetIds = new[] { stage.Player } });
        // This is read as soon as the play route answers, so the jingle must already be registered
        // as active when 204 comes back.
        var onPlayer = jingles.GetActiveJinglePlayers().Contains(stage.Player);
        var duckedPlayer = await stage.PeakAsync();
        // Waits until the active-player list is empty, so the restored peak is measured after the
        // jingle has ended.
        await AudioRig.WaitUntilAsync(() => jingles.GetActiveJinglePlayers().Count == 0, what: "the jingle's end");
        var restored = await stage.PeakAsync();
        // The play_jingle tool takes a lowercase "zones" and its target IDs as one string rather
        // than an array.
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");
        var reply = await mcp.CallToolAsync("play_jingle", new { jingleId = id.ToString(), targetType = "zones", targetIds = stage.Zone.ToString() });
        var onZone = jingles.GetActiveJingleZones().Contains(stage.Zone);
        var duckedZone = await stage.PeakAsync();
        // The delete follows the zone play closely; the empty zone list asserted at the end shows
        // that deletion also stops the jingle.
        var deleted = await CallAsync("DELETE", $"/api/jingles/{id}");
        var list = await CallAsync("GET", "/api/jingles");

        // Creation answers 201 with a body; update, play and delete answer 204.
        Assert.Equal((201, 204, 204, 204), (created.Status, updated.Status, played.Status, deleted.Status));
        Assert.True(onPlayer && onZone);
        // The music ducked to 0.1 of its level, the quiet jingle on top.
        Assert.InRange(duckedPlayer, before * 0.12f, before * 0.16f);
        // Once the jingle ends, the peak must be back within 20% of the baseline.
        Assert.InRange(restored, before * 0.8f, before * 1.2f);
        Assert.Equal("Playing jingle 'Ding dong' on zone(s).", reply);
        Assert.InRange(duckedZone, before * 0.12f, before * 0.16f);
        Assert.DoesNotContain(list.Body.EnumerateArray(), j => j.GetProperty("id").GetGuid() == id);
        Assert.Empty(jingles.GetActiveJingleZones());
        Assert.True(File.Exists(wav), "a jingle's own WAV file is not OBMENIA's to delete");
    }

    /// <summary>
    /// The validation checks read the error message as a JSON string from the body.
    /// </summary>
    [Fact]
    public async Task Jingle_routes_refuse_a_blank_name_no_source_and_bad_targets_and_play_nothing_unlicensed()
    {
        var jingles = Get<IJingleManager>();
        await using var stage = await Stage.StartAsync(app);
        var wav = AudioRig.WriteSine(Path.Combine(stage.Dir, "ding.wav"), 1);

        var blank = await CallAsync("POST", "/api/jingles", new { name = " ", filePath = wav });
        var noSource = await CallAsync("POST", "/api/jingles", new { name = "Silent" });
        // Created through the service, so the route's own name and source checks do not apply to
        // this jingle.
        var id = (await jingles.CreateAsync(new Jingle { Name = "Ding", FilePath = wav })).Id;
        var noTargets = await CallAsync("POST", $"/api/jingles/{id}/play", new { targetType = "Players", targetIds = Array.Empty<Guid>() });
        var badType = await CallAsync("POST", $"/api/jingles/{id}/play", new { targetType = "Speakers", targetIds = new[] { stage.Player } });
        // targetType is left out here, yet 404 is expected: the unknown jingle ID wins over the
        // missing type.
        var unknown = await CallAsync("POST", $"/api/jingles/{Guid.NewGuid()}/play", new { targetIds = new[] { stage.Player } });
        // Overrides the playback predicate; Stage.DisposeAsync wires the licence gates again
        // afterwards.
        jingles.SetPlaybackLicenseCheck(() => false);
        var unlicensed = await CallAsync("POST", $"/api/jingles/{id}/play", new { targetType = "Players", targetIds = new[] { stage.Player } });
        // Removing the jingle before the asserts means it is gone even when an assertion fails.
        await jingles.DeleteAsync(id);

        Assert.Equal((400, "Name is required."), (blank.Status, blank.Body.GetString()));
        Assert.Equal((400, "Either FilePath or TtsText must be supplied."), (noSource.Status, noSource.Body.GetString()));
        Assert.Equal((400, 400, 404), (noTargets.Status, badType.Status, unknown.Status));
        // An unlicensed play still answers 204; the empty active list below shows that nothing
        // played.
        Assert.Equal(204, unlicensed.Status);
        Assert.Empty(jingles.GetActiveJinglePlayers());
    }

    [Fact]
    public async Task Tts_lists_providers_and_cloud_voices_and_keeps_the_cloud_keys_in_the_key_store()
    {
        var store = Get<ITtsKeyStore>();
        var requests = new List<HttpRequestMessage>();
        // Fakes both cloud providers: the Azure regional host gets an Azure-shaped voice list, and
        // any other host gets an ElevenLabs-shaped one. Each request is kept so its key header can
        // be checked.
        app.CloudTts = r =>
        {
            requests.Add(r);
            return Json(r.RequestUri!.Host == "westeurope.tts.speech.microsoft.com"
                ? """[{"ShortName":"en-GB-SoniaNeural","LocalName":"Sonia","Locale":"en-GB","Gender":"Female","VoiceType":"Neural"}]"""
                : """{"voices":[{"voice_id":"v1","name":"Rachel","labels":{"language":"en","gender":"female"}}]}""");
        };
        // The finally block clears the hook and both keys, so later tests see no cloud
        // configuration.
        try
        {
            // Region westeurope produces the host the fake above recognises.
            await store.SaveAzureAsync("azure-key", "westeurope");
            await store.SaveElevenLabsAsync("xi-key");
            var providers = await CallAsync("GET", "/api/tts/providers");
            var status = await CallAsync("GET", "/api/tts/keys/status");
            // The providers are called directly, not through /api/tts/voices, so both reach the
            // fake and each yields exactly one voice.
            var azure = Assert.Single(await Get<AzureTtsProvider>().GetVoicesAsync(CancellationToken.None));
            var eleven = Assert.Single(await Get<ElevenLabsTtsProvider>().GetVoicesAsync(CancellationToken.None));
            var deleted = await CallAsync("DELETE", "/api/tts/keys/azure");
            var after = await CallAsync("GET", "/api/tts/keys/status");

            // The expected reasons assume the run is off Windows; the two cloud providers report
            // "license" because the licence does not enable cloud TTS.
            Assert.Equal(["Windows TTS is only available on Windows.", "license", "license"],
                providers.Body.EnumerateArray().Select(p => p.GetProperty("unavailableReason").GetString()));
            // A raw-text comparison, so property names, their order and values must all match
            // exactly.
            Assert.Equal("""{"licenseEnabled":false,"azureConfigured":true,"azureRegion":"westeurope","elevenLabsConfigured":true}""", status.Body.GetRawText());
            // The keys are stored as a file under the app's home directory.
            Assert.True(File.Exists(Path.Combine(app.Home, ".config", "OBMENIA", "tts-keys.dat")));
            Assert.Equal(("en-GB-SoniaNeural", "Sonia", "en-GB", true), (azure.Id, azure.DisplayName, azure.Language, azure.IsNeural));
            Assert.Equal(("v1", "Rachel", "en", "female"), (eleven.Id, eleven.DisplayName, eleven.Language, eleven.Gender));
            // Azure was queried first, so its key comes first; each request's key is read from
            // whichever header that provider uses.
            Assert.Equal(["azure-key", "xi-key"], requests.Select(r => r.Headers.GetValues(r.Headers.Contains("xi-api-key") ? "xi-api-key" : "Ocp-Apim-Subscription-Key").Single()));
            Assert.Equal(204, deleted.Status);
            // Deleting the Azure key leaves the ElevenLabs key configured.
            Assert.False(after.Body.GetProperty("azureConfigured").GetBoolean());
            Assert.True(after.Body.GetProperty("elevenLabsConfigured").GetBoolean());
        }
        finally
        {
            app.CloudTts = null;
            await store.DeleteAzureAsync();
            await store.DeleteElevenLabsAsync();
        }
    }

    /// <summary>
    /// The clip is planted first, then creation is expected to take it over as the jingle's own
    /// clip.
    /// </summary>
    [Fact]
    public async Task A_previewed_voice_clip_becomes_the_jingles_clip_and_the_startup_sweep_deletes_only_orphans()
    {
        var tts = Get<ITtsService>();
        const string text = "Doors close in five minutes";
        // The hash is built from the same provider, voice, 1f and text that the create request
        // sends below, so the lookups agree.
        var hash = tts.ComputeHash("Windows", "voice", 1f, text);
        // Writes a clip where the preview for that hash is cached, so creating the jingle can use
        // it without synthesis.
        AudioRig.WriteSine(tts.GetPreviewCachePath(hash, "Windows"), 0.5);

        // The Windows provider is unavailable here (see the MCP error in the next test), so
        // creation succeeds only by reusing the cached preview.
        var created = await CallAsync("POST", "/api/jingles",
            new { name = "Doors", ttsText = text, ttsProvider = "Windows", ttsVoiceId = "voice", ttsPreviewHash = hash });
        var id = created.Body.GetProperty("id").GetGuid();
        var clip = created.Body.GetProperty("filePath").GetString()!;
        // A GUID-named WAV (the "N" format: 32 hex digits) that belongs to no jingle, next to the
        // jingle's clip.
        var orphan = AudioRig.WriteSine(Path.Combine(Path.GetDirectoryName(clip)!, Guid.NewGuid().ToString("N") + ".wav"), 0.1);
        // A non-GUID name in the same folder; the sweep is expected to leave it.
        var named = AudioRig.WriteSine(Path.Combine(Path.GetDirectoryName(clip)!, "intro.wav"), 0.1);
        // Runs the startup sweep: it is expected to delete only the orphan and keep both the
        // jingle's clip and intro.wav.
        await Program.MigrateLegacyTtsFilesAsync(app.Services, NullLogger.Instance);
        var (clipKept, orphanKept, namedKept) = (File.Exists(clip), File.Exists(orphan), File.Exists(named));
        var deleted = await CallAsync("DELETE", $"/api/jingles/{id}");

        Assert.Equal(201, created.Status);
        // The clip's path is the one the TTS service derives from the jingle ID and provider.
        Assert.Equal(tts.GetOutputPathForJingle(id, "Windows"), clip);
        Assert.True(created.Body.GetProperty("isTts").GetBoolean());
        Assert.Equal((true, false, true), (clipKept, orphanKept, namedKept));
        Assert.Equal(204, deleted.Status);
        Assert.False(File.Exists(clip), "a synthesized clip goes with its jingle");
        // The sweep keeps intro.wav, so the test removes it itself.
        File.Delete(named);
    }

    /// <summary>
    /// The licence here does not enable cloud TTS; every cloud request is counted and answered with
    /// 401.
    /// </summary>
    [Fact]
    public async Task Cloud_tts_stays_behind_the_licence_and_over_long_text_or_a_missing_provider_is_refused()
    {
        var settings = Get<AppSettings>();
        var calls = 0;
        app.CloudTts = _ => { calls++; return new HttpResponseMessage(HttpStatusCode.Unauthorized); };
        // Jingle count before the test, to show that no refused call leaves a jingle behind.
        var countBefore = (await Get<IJingleManager>().GetAllAsync()).Count;
        try
        {
            // Setting a key and creating a cloud jingle are refused with 403; the voices route
            // answers 400.
            var setKey = await CallAsync("PUT", "/api/tts/keys/azure", new { key = "k", region = "westeurope" });
            var voices = await CallAsync("GET", "/api/tts/voices?provider=Azure");
            var cloudJingle = await CallAsync("POST", "/api/jingles", new { name = "Cloud", ttsText = "Hello", ttsProvider = "Azure", ttsVoiceId = "en-GB-SoniaNeural" });
            var synthesis = await Assert.ThrowsAsync<InvalidOperationException>(() => Get<ElevenLabsTtsProvider>().SynthesizeAsync(
                new TtsSynthesisRequest { Text = "Hello", Provider = "ElevenLabs", VoiceId = "v1", OutputPath = Path.Combine(app.Home, "x.mp3") }, CancellationToken.None));
            // Snapshot taken before TestConnectionAsync, which does reach the fake, so 0 means
            // none of the licence-gated paths made an HTTP call.
            var callsBehindLicence = calls;
            // One character over the configured limit: with a limit of N, a text of N + 1 'a's is
            // refused.
            var tooLong = await CallAsync("POST", "/api/jingles", new { name = "Long", ttsText = new string('a', settings.TtsMaxChars + 1) });
            // Key testing is not licence-gated; the fake's 401 comes back as a failed result with
            // a message, not an exception.
            var keyTest = await Get<AzureTtsProvider>().TestConnectionAsync("bad", "westeurope", CancellationToken.None);
            await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");
            // With no provider given, the tool reports failure for Windows as text that starts
            // with "Error:" instead of throwing.
            var windows = await mcp.CallToolAsync("create_tts_jingle", new { name = "Hi", text = "Hello" });

            Assert.Equal((403, 400, 403), (setKey.Status, voices.Status, cloudJingle.Status));
            Assert.Equal("Cloud TTS is not enabled in the current license.", synthesis.Message);
            Assert.Equal(0, callsBehindLicence);
            Assert.Equal((400, $"TTS text exceeds the configured limit ({settings.TtsMaxChars} characters)."), (tooLong.Status, tooLong.Body.GetString()));
            Assert.Equal((false, "The API key was rejected."), (keyTest.Success, keyTest.Message));
            Assert.Equal("Error: TTS synthesis failed: Unknown TTS provider 'Windows'.", windows);
            Assert.Equal(countBefore, (await Get<IJingleManager>().GetAllAsync()).Count);
        }
        finally
        {
            app.CloudTts = null;
        }
    }

    /// <summary>
    /// Covers the three trigger types and then edit, disable, enable, manual trigger and delete on
    /// the cron task.
    /// </summary>
    [Fact]
    public async Task Tasks_are_created_by_cron_once_and_prayer_edited_switched_triggered_and_deleted()
    {
        // Prayer-time triggers need a venue; the finally block clears these coordinates again.
        var settings = Get<AppSettings>();
        (settings.VenueLatitude, settings.VenueLongitude) = (21.4225, 39.8262);
        var tasks = new List<Guid>();
        try
        {
            // Captured once, so the Once start time sent and the expected next run are the same
            // instant.
            var now = DateTimeOffset.UtcNow;
            // Daily at 06:00; the assertion reads the time of day in UTC.
            var cron = await CreateTaskAsync(tasks, new { name = "Morning", triggerType = "Cron", triggerConfig = "0 6 * * *", actionType = "EnableTask" });
            var once = await CreateTaskAsync(tasks, new { name = "Later", triggerType = "Once", startTime = now.AddHours(1), actionType = "EnableTask" });
            // Ten minutes before Dhuhr; the expected time below applies the same -10 offset.
            var prayer = await CreateTaskAsync(tasks, new { name = "Before Dhuhr", triggerType = "PrayerTime", triggerConfig = """{"prayer":"Dhuhr","offsetMinutes":-10}""", actionType = "EnableTask" });
            var (cronAt, onceAt, prayerAt) = (NextRun(await TaskAsync(cron)), NextRun(await TaskAsync(once)), NextRun(await TaskAsync(prayer)));
            // Changes the name and moves the schedule to 07:30 on weekdays (1-5 is Monday to
            // Friday).
            var edited = await CallAsync("PUT", $"/api/scheduler/tasks/{cron}", new { name = "Weekday morning", triggerConfig = "30 7 * * 1-5" });
            var afterEdit = await TaskAsync(cron);
            // While disabled, the task's nextRunTime is JSON null.
            var disabled = await CallAsync("POST", $"/api/scheduler/tasks/{cron}/disable");
            var afterDisable = await TaskAsync(cron);
            // Enabled again before the trigger, which is why isEnabled is still true afterwards.
            var enabled = await CallAsync("POST", $"/api/scheduler/tasks/{cron}/enable");
            var triggered = await CallAsync("POST", $"/api/scheduler/tasks/{cron}/trigger");
            var afterTrigger = await TaskAsync(cron);
            var log = await CallAsync("GET", "/api/scheduler/log");
            var deleted = await CallAsync("DELETE", $"/api/scheduler/tasks/{once}");
            var gone = await CallAsync("GET", $"/api/scheduler/tasks/{once}");

            // Dhuhr minus ten minutes for today and tomorrow in UTC; the next run must be the
            // first of the two after now. For example, if now is past today's Dhuhr minus 10,
            // tomorrow's is expected.
            var dhuhrs = new[] { 0, 1 }.Select(d => Get<IPrayerTimeCalculator>().Calculate(DateOnly.FromDateTime(now.UtcDateTime.AddDays(d)),
                21.4225, 39.8262, TimeZoneInfo.Utc, settings.PrayerMethod, settings.AsrMethod, settings.HighLatitudeRule).Dhuhr.AddMinutes(-10));
            Assert.Equal(new TimeOnly(6, 0), TimeOnly.FromDateTime(cronAt.UtcDateTime));
            Assert.Equal(now.AddHours(1), onceAt);
            Assert.Equal(dhuhrs.First(t => t > now), prayerAt);
            Assert.Equal((204, 204, 204, 204, 204, 404), (edited.Status, disabled.Status, enabled.Status, triggered.Status, deleted.Status, gone.Status));
            Assert.Equal("Weekday morning", afterEdit.GetProperty("name").GetString());
            var weekday = NextRun(afterEdit).UtcDateTime;
            // The edited schedule's next run falls at 07:30 UTC on a weekday.
            Assert.Equal((new TimeOnly(7, 30), true), (TimeOnly.FromDateTime(weekday), weekday.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)));
            Assert.Equal(JsonValueKind.Null, afterDisable.GetProperty("nextRunTime").ValueKind);
            // One manual run, recorded as Success, and the task stays enabled.
            Assert.Equal((1, "Success", true), (afterTrigger.GetProperty("executionCount").GetInt32(),
                afterTrigger.GetProperty("lastRunStatus").GetString(), afterTrigger.GetProperty("isEnabled").GetBoolean()));
            Assert.Contains(log.Body.EnumerateArray(), e => e.GetProperty("taskId").GetGuid() == cron && e.GetProperty("success").GetBoolean());
        }
        finally
        {
            (settings.VenueLatitude, settings.VenueLongitude) = (null, null);
            // Deletes every task recorded by CreateTaskAsync, including any made before a failure.
            foreach (var id in tasks) await Get<IScheduler>().DeleteTaskAsync(id);
        }
    }

    /// <summary>
    /// The scheduler itself must run the task, with no manual trigger.
    /// </summary>
    [Fact]
    public async Task The_running_scheduler_plays_a_due_jingle_task_at_its_time_and_logs_it()
    {
        var scheduler = Get<IScheduler>();
        var jingles = Get<IJingleManager>();
        await using var stage = await Stage.StartAsync(app);
        var jingle = await jingles.CreateAsync(new Jingle { Name = "Chime", FilePath = AudioRig.WriteSine(Path.Combine(stage.Dir, "chime.wav"), 2) });
        var tasks = new List<Guid>();
        try
        {
            // Due one second from now, so the scheduler's own timing fires it.
            var at = DateTimeOffset.UtcNow.AddSeconds(1);
            var due = await CreateTaskAsync(tasks, new
            {
                name = "Chime at", triggerType = "Once", startTime = at, actionType = "JinglePlay", targetId = jingle.Id,
                actionParameters = JsonSerializer.Serialize(new { targetType = "Players", targetIds = new[] { stage.Player } }),
            });

            // The log entry is the signal that the scheduler ran the task.
            await AudioRig.WaitUntilAsync(() => scheduler.GetExecutionLog().Any(e => e.TaskId == due), what: "the due run");
            var playing = jingles.GetActiveJinglePlayers().Contains(stage.Player);
            var entry = scheduler.GetExecutionLog().Single(e => e.TaskId == due);
            var ran = (await scheduler.GetTaskByIdAsync(due))!;

            Assert.True(playing);
            // The first run carries execution number 1 and the action type as a string.
            Assert.Equal((true, 1, "JinglePlay"), (entry.Success, entry.ExecutionNumber, entry.ActionType));
            // The run may not happen before its start time and must happen within two seconds of
            // it.
            Assert.InRange(entry.ExecutedAt, at, at.AddSeconds(2));
            // A Once task counts its single run and is then disabled.
            Assert.Equal((1, false), (ran.ExecutionCount, ran.IsEnabled));
        }
        finally
        {
            foreach (var id in tasks) await scheduler.DeleteTaskAsync(id);
            await jingles.DeleteAsync(jingle.Id);
        }
    }

    [Fact]
    public async Task A_toggle_play_task_starts_a_stopped_player()
    {
        var players = Get<IPlayerManager>();
        await using var stage = await Stage.StartAsync(app);
        // Stopped first, so togglePlay is expected to start playback.
        await players.StopAsync(stage.Player);
        var tasks = new List<Guid>();
        try
        {
            // Starts an hour ahead, so only the manual trigger below runs the task.
            var toggle = await CreateTaskAsync(tasks, new
            {
                name = "Toggle", triggerType = "Once", startTime = DateTimeOffset.UtcNow.AddHours(1), actionType = "PlayerControl",
                targetId = stage.Player, actionParameters = JsonSerializer.Serialize(new { command = "togglePlay" }),
            });

            Assert.Equal(204, (await CallAsync("POST", $"/api/scheduler/tasks/{toggle}/trigger")).Status);
            Assert.Equal(PlaybackState.Playing, (await players.GetByIdAsync(stage.Player))!.State);
        }
        finally
        {
            foreach (var id in tasks) await Get<IScheduler>().DeleteTaskAsync(id);
        }
    }

    /// <summary>
    /// Tasks with unusable triggers are still created (201), but they get no next run time.
    /// </summary>
    [Fact]
    public async Task A_bad_cron_a_past_once_or_no_venue_never_runs_and_bad_names_and_trigger_types_are_refused()
    {
        var tasks = new List<Guid>();
        try
        {
            // Four fields with minute 61: the task is stored but never scheduled.
            var badCron = await CreateTaskAsync(tasks, new { name = "Bad cron", triggerType = "Cron", triggerConfig = "61 * * *", actionType = "EnableTask" });
            var pastOnce = await CreateTaskAsync(tasks, new { name = "Past", triggerType = "Once", startTime = DateTimeOffset.UtcNow.AddMinutes(-1), actionType = "EnableTask" });
            // The venue coordinates are null outside the tests that set them, so a prayer trigger
            // has no time to resolve.
            var noVenue = await CreateTaskAsync(tasks, new { name = "No venue", triggerType = "PrayerTime", triggerConfig = """{"prayer":"Fajr"}""", actionType = "EnableTask" });
            var noName = await CallAsync("POST", "/api/scheduler/tasks", new { name = "", triggerType = "Cron", actionType = "EnableTask" });
            var badTrigger = await CallAsync("POST", "/api/scheduler/tasks", new { name = "Hourly", triggerType = "Hourly", actionType = "EnableTask" });
            // Triggering an unknown task ID answers 404.
            var unknown = await CallAsync("POST", $"/api/scheduler/tasks/{Guid.NewGuid()}/trigger");

            foreach (var id in new[] { badCron, pastOnce, noVenue })
                Assert.Equal(JsonValueKind.Null, (await TaskAsync(id)).GetProperty("nextRunTime").ValueKind);
            Assert.Equal((400, "Name is required"), (noName.Status, noName.Body.GetString()));
            Assert.Equal((400, "Invalid trigger type: Hourly"), (badTrigger.Status, badTrigger.Body.GetString()));
            Assert.Equal(404, unknown.Status);
        }
        finally
        {
            foreach (var id in tasks) await Get<IScheduler>().DeleteTaskAsync(id);
        }
    }

    [Fact]
    public async Task Prayer_times_for_a_date_and_place_follow_the_method_and_the_high_latitude_rule()
    {
        // London with the MWL method; the finally block clears the venue.
        var settings = Get<AppSettings>();
        (settings.VenueLatitude, settings.VenueLongitude) = (51.5074, -0.1278);
        settings.PrayerMethod = PrayerCalculationMethod.MWL;
        try
        {
            var london = await CallAsync("GET", "/api/prayer/2024-06-21");
            var t = london.Body.Deserialize<Dictionary<string, JsonElement>>(JsonSerializerOptions.Web)!;
            DateTimeOffset At(string name) => t[name].GetDateTimeOffset();
            // Length of the night from maghrib to the next sunrise, approximated by adding one day
            // to this day's sunrise.
            var night = At("sunrise").AddDays(1) - At("maghrib");

            Assert.Equal(("2024-06-21", "MWL"), (t["date"].GetString(), t["method"].GetString()));
            // Windows of a few minutes around London's solstice sunrise, solar noon and sunset, in
            // UTC.
            Assert.InRange(At("sunrise"), Utc(3, 40), Utc(3, 47));
            Assert.InRange(At("dhuhr"), Utc(12, 0), Utc(12, 4));
            Assert.InRange(At("maghrib"), Utc(20, 18), Utc(20, 25));
            // Twilight never ends at London's solstice: Fajr and Isha follow the angle-based rule.
            Assert.InRange(At("fajr") - (At("sunrise") - night * (18 / 60.0)), TimeSpan.FromSeconds(-1), TimeSpan.FromSeconds(1));
            // Worked example: maghrib about 20:22 and sunrise about 03:43 give a night of about
            // 441 minutes; 18/60 of it (about 132 minutes) puts Fajr near 01:31, and 17/60 (about
            // 125 minutes) puts Isha near 22:27.
            Assert.InRange(At("isha") - (At("maghrib") + night * (17 / 60.0)), TimeSpan.FromSeconds(-1), TimeSpan.FromSeconds(1));
        }
        finally
        {
            (settings.VenueLatitude, settings.VenueLongitude) = (null, null);
        }
    }

    [Fact]
    public async Task Prayer_times_need_a_venue_and_a_date_and_without_a_rule_an_unreached_fajr_falls_to_midnight()
    {
        // The London test relies on AngleBased being the rule, which is why the finally block puts
        // AngleBased back.
        var settings = Get<AppSettings>();
        // Called before any venue is set, so it answers 400.
        var noVenue = await CallAsync("GET", "/api/prayer/2024-06-21");
        (settings.VenueLatitude, settings.VenueLongitude, settings.HighLatitudeRule) = (51.5074, -0.1278, HighLatitudeRule.None);
        try
        {
            // Month 13 and day 40 fail to parse; the message echoes the input and the expected
            // format.
            var badDate = await CallAsync("GET", "/api/prayer/2024-13-40");
            var noRule = await CallAsync("GET", "/api/prayer/2024-06-21");

            Assert.Equal(400, noVenue.Status);
            Assert.Equal((400, "Invalid date '2024-13-40'. Expected YYYY-MM-DD."), (badDate.Status, badDate.Body.GetString()));
            // With no high-latitude rule, the Fajr that the sun never reaches is reported as
            // midnight UTC at the start of the date.
            Assert.Equal(Utc(0, 0), noRule.Body.GetProperty("fajr").GetDateTimeOffset());
        }
        finally
        {
            (settings.VenueLatitude, settings.VenueLongitude, settings.HighLatitudeRule) = (null, null, HighLatitudeRule.AngleBased);
        }
    }

    /// <summary>
    /// Time of day on the solstice at zero offset; for example, Utc(3, 40) is 2024-06-21T03:40Z.
    /// </summary>
    private static DateTimeOffset Utc(int hour, int minute) => new(Solstice.AddHours(hour).AddMinutes(minute), TimeSpan.Zero);

    /// <summary>
    /// Throws when nextRunTime is JSON null, because GetDateTimeOffset needs a string; tests that
    /// expect null check ValueKind instead.
    /// </summary>
    private static DateTimeOffset NextRun(JsonElement task) => task.GetProperty("nextRunTime").GetDateTimeOffset();

    /// <summary>
    /// Resolves from the shared container, so every test sees the same singletons and settings.
    /// </summary>
    private T Get<T>() where T : notnull => app.Services.GetRequiredService<T>();

    /// <summary>
    /// The ID is recorded before returning, so the caller's finally block deletes it even if a
    /// later step fails. A refused creation fails the 201 assert and records nothing.
    /// </summary>
    private async Task<Guid> CreateTaskAsync(List<Guid> created, object request)
    {
        var response = await CallAsync("POST", "/api/scheduler/tasks", request);
        Assert.Equal(201, response.Status);
        created.Add(response.Body.GetProperty("id").GetGuid());
        // created[^1] is the ID just added.
        return created[^1];
    }

    /// <summary>
    /// Only the body is returned; callers that need to check for 404 use CallAsync instead.
    /// </summary>
    private async Task<JsonElement> TaskAsync(Guid id) => (await CallAsync("GET", $"/api/scheduler/tasks/{id}")).Body;

    /// <summary>
    /// A 200 reply with a UTF-8 JSON body for the CloudTts fake.
    /// </summary>
    private static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>Runs the route Program mapped for <paramref name="path"/>: the auth middleware, then the endpoint.</summary>
    private Task<(int Status, JsonElement Body)> CallAsync(string method, string path, object? body = null) =>
        Routes.CallAsync(app.Services, method, path, body);

    /// <summary>A zone on the stand-in output and a player playing a loud tone into it, playback licensed.</summary>
    private sealed class Stage(ApiApp app, string dir) : IAsyncDisposable
    {
        /// <summary>
        /// Temp folder for the stage's WAV files; DisposeAsync deletes it.
        /// </summary>
        public string Dir => dir;
        public Guid Zone { get; private set; }
        public Guid Player { get; private set; }
        /// <summary>
        /// Kept only so DisposeAsync can delete the playlist.
        /// </summary>
        private Guid _playlist;

        public static async Task<Stage> StartAsync(ApiApp app)
        {
            // A fresh temp subdirectory per stage, so parallel or repeated stages do not share
            // files.
            var stage = new Stage(app, Directory.CreateTempSubdirectory("obmenia-jingles-").FullName);
            var s = app.Services;
            // Both playback predicates answer true, so playback is allowed whatever the licence
            // says.
            s.GetRequiredService<IPlayerManager>().SetPlaybackLicenseCheck(() => true);
            s.GetRequiredService<IJingleManager>().SetPlaybackLicenseCheck(() => true);
            // A stereo zone on the AudioRig.Speakers device, whose level meter PeakAsync reads.
            stage.Zone = (await s.GetRequiredService<IZoneManager>().CreateAsync(
                new ZoneDefinition(Guid.NewGuid(), "Hall", AudioRig.Speakers, 0, isStereo: true))).Id;
            var playlist = new Playlist(Guid.NewGuid(), "Music");
            // One-track playlist of the music tone whose peak the ducking tests measure.
            playlist.Tracks.Add(new Track(Guid.NewGuid(), AudioRig.WriteSine(Path.Combine(stage.Dir, "music.wav"), 30), "Music"));
            await s.GetRequiredService<IPlaylistManager>().CreateAsync(playlist);
            stage._playlist = playlist.Id;
            var players = s.GetRequiredService<IPlayerManager>();
            stage.Player = (await players.CreateAsync(new Player(Guid.NewGuid(), "Stage player"))).Id;
            // The player gets its playlist and zone before PlayAsync, so playback starts straight
            // into the zone.
            await players.SetPlaylistAsync(stage.Player, playlist.Id);
            await players.AttachToZonesAsync(stage.Player, [stage.Zone]);
            await players.PlayAsync(stage.Player);
            return stage;
        }

        /// <summary>
        /// Peak level of the stage's zone.
        /// </summary>
        public async Task<float> PeakAsync()
        {
            // The wait lets the level settle after a play, duck or stop before it is read.
            await Task.Delay(300);
            return (await app.Services.GetRequiredService<IZoneManager>().GetLevelsAsync(Zone)).Peak;
        }

        /// <summary>
        /// Tears the stage down in reverse dependency order: player, then zone, then playlist.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            var s = app.Services;
            await s.GetRequiredService<IPlayerManager>().DeleteAsync(Player);
            await s.GetRequiredService<IZoneManager>().DeleteAsync(Zone);
            await s.GetRequiredService<IPlaylistManager>().DeleteAsync(_playlist);
            // StartAsync and some tests replace the playback predicates with fixed answers, so the
            // licence gates are wired again from the LicenseManager.
            DevicesEndpoints.WireLicenseGates(s.GetRequiredService<IAudioEngine>(), s.GetRequiredService<IZoneManager>(),
                s.GetRequiredService<IPlayerManager>(), s.GetRequiredService<IJingleManager>(), s.GetRequiredService<LicenseManager>());
            // An IOException while deleting the temp folder is swallowed, so a leftover folder
            // does not fail the test.
            try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
        }
    }
}
