/*
 * Drives the sound machine playback service, catalog and API client against SmRig, which also acts
 * as the HTTP handler. SmRig records each request as a "METHOD path body" string in Calls and each
 * session state change in States. Tests start a session for the rig's player, then step it with
 * NextAsync, SkipAsync or ReportProgress. They bend the server's behaviour through Override, which
 * gets the request and the item number, and through Broker, which gets the sign-in attempt number.
 * Side effects that finish later are awaited by polling with SmRig.Until rather than by fixed
 * delays.
 */
using System.Net;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.SoundMachine.Api;
using OBMENIA.SoundMachine.Catalog;
using OBMENIA.SoundMachine.Playback;
using OBMENIA.SoundMachine.Session;

namespace OBMENIA.Tests.SoundMachine;

public class SoundMachinePlaybackTests
{
    [Fact]
    public async Task Session_fills_its_queue_and_yields_tracks()
    {
        var rig = new SmRig();

        // StartAsync connects and returns the first queued track, while NextAsync takes only the
        // player id, which must name the session StartAsync opened.
        var first = await rig.Playback.StartAsync(rig.Player, CancellationToken.None);
        var second = await rig.Playback.NextAsync(rig.Player.Id, CancellationToken.None);

        Assert.Equal(("k1", "1", "T1", 180.5), (first.Key, first.SongId, first.Title, first.DurationSeconds));
        Assert.Equal("k2", second.Key);
        // The fill request is scoped to mix m1 and to a stream id derived from the player id, so
        // the expected path is rebuilt with the same IdFor call.
        Assert.Contains($"GET /queue/fill/mix/m1/stream/{SoundMachineStream.IdFor(rig.Player.Id)}/incltimedmsgs", rig.Calls);
        // A healthy start has exactly two transitions, Connecting then Playing, with nothing in
        // between.
        Assert.Equal([SoundMachineSessionState.Connecting, SoundMachineSessionState.Playing], rig.States);
    }

    [Fact]
    public async Task Play_progress_is_logged()
    {
        var rig = new SmRig();
        var track = await rig.Playback.StartAsync(rig.Player, CancellationToken.None);

        // ReportProgress is not awaited here, so the test polls Calls until the log POST appears;
        // the progress value 50 is sent as the JSON string "50", not as a number.
        rig.Playback.ReportProgress(rig.Player.Id, track, 50);

        await SmRig.Until(() => rig.Calls.Contains("POST /player/log/k1 {\"value\":\"50\"}"));
    }

    [Fact]
    public async Task Skip_is_refused_when_validateskip_says_false()
    {
        var rig = new SmRig();
        var track = await rig.Playback.StartAsync(rig.Player, CancellationToken.None);

        // With the rig's default answers, the skip check says false, so the service must throw
        // before it sends any skip request, as the next assertion checks.
        await Assert.ThrowsAsync<SoundMachineSkipNotAllowedException>(() => rig.Playback.SkipAsync(rig.Player.Id, track, CancellationToken.None));
        Assert.DoesNotContain(rig.Calls, c => c.StartsWith("POST /player/skip/"));
    }

    [Fact]
    public async Task Rejected_token_and_refused_sign_in_end_in_the_credentials_state()
    {
        // Every request gets 401, and the broker hands out credentials on its first call but
        // refuses sign-in on later ones, so the rejected token leads to a second sign-in that
        // fails.
        var rig = new SmRig
        {
            Override = (_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            Broker = n => n == 1 ? SmBrokerResult.Ok(SmRig.Credentials) : SmBrokerResult.Fail("SM_INVALID_USER", "wrong password"),
        };

        var ex = await Assert.ThrowsAsync<SoundMachineException>(() => rig.Playback.StartAsync(rig.Player, CancellationToken.None));

        Assert.Equal(SoundMachineSessionState.AuthFailed, ex.State);
        Assert.Equal(SoundMachineSessionState.AuthFailed, rig.States.Last());
        // Besides ending in the AuthFailed state, the account's session must be marked blocked.
        Assert.True(rig.Sessions.Get(rig.Account.Id).IsBlocked);
    }

    [Fact]
    public async Task Network_failure_waits_and_retries()
    {
        var rig = new SmRig();
        // The prefetch of the second item and the inline fetch after it get no answer.
        rig.Override = (_, item) => item is 2 or 3 ? throw new HttpRequestException("unreachable") : null;
        await rig.Playback.StartAsync(rig.Player, CancellationToken.None);

        // NextAsync is kept as a task rather than awaited, because it stays pending while the
        // session waits for the network.
        var next = rig.Playback.NextAsync(rig.Player.Id, CancellationToken.None);
        // CheckNow cuts the retry wait short, as an opened gate does.
        await SmRig.Until(() => next.IsCompleted, () => rig.Playback.CheckNow(rig.Player.Id));

        // Items 2 and 3 fail, so the first answer after the retries is item 4, keyed k4; the
        // states show one WaitingForNetwork spell between two Playing states.
        Assert.Equal("k4", (await next).Key);
        Assert.Equal(
            [SoundMachineSessionState.Connecting, SoundMachineSessionState.Playing, SoundMachineSessionState.WaitingForNetwork, SoundMachineSessionState.Playing],
            rig.States);
    }

    [Fact]
    public async Task Catalog_lists_sources_and_throws_on_refusal()
    {
        var rig = new SmRig
        {
            Override = (request, _) => request.RequestUri!.AbsolutePath switch
            {
                "/mixes" => SmRig.Json("""[{"id":7,"name":"Morning"},{"id":"x","name":"Evening"}]"""),
                "/stations/search" => SmRig.Json("""{"error_code":"FORBIDDEN","message":"not allowed"}""", HttpStatusCode.Forbidden),
                _ => null,
            },
        };
        // The catalog is built on the rig's session store alone and is queried by account id,
        // without starting playback first.
        var catalog = new SoundMachineCatalog(rig.Sessions);

        // Mix ids arrive as the JSON number 7 and the string "x", and both must come back as
        // string ids.
        Assert.Equal([new SmSource("7", "Morning"), new SmSource("x", "Evening")], await catalog.GetMixesAsync(rig.Account.Id, CancellationToken.None));
        var ex = await Assert.ThrowsAsync<SoundMachineException>(() => catalog.SearchStationsAsync(rig.Account.Id, "jazz", CancellationToken.None));
        // On a refusal, the message field of the error body becomes the exception message.
        Assert.Equal("not allowed", ex.Message);
    }

    [Fact]
    public async Task Api_client_signs_requests_and_reads_error_codes()
    {
        var rig = new SmRig { Override = (_, _) => SmRig.Json("""{"error_code":"DEVICE_ACTIVE","message":"busy"}""", HttpStatusCode.Conflict) };
        // The rig is the HttpClient's message handler, so the client's requests reach it directly;
        // the base address only serves to form absolute URIs.
        var api = new SmApiClient(new HttpClient(rig) { BaseAddress = new Uri("http://127.0.0.1") }, TimeProvider.System);

        var result = await api.SendAsync(HttpMethod.Post, "/player/log/k1", "{\"value\":\"5\"}", SmRig.Credentials, CancellationToken.None);

        // A 409 carrying DEVICE_ACTIVE must count as a stream conflict, with the code and message
        // read from the JSON body.
        Assert.Equal((409, "DEVICE_ACTIVE", "busy", true), (result.Status, result.ErrorCode, result.ErrorMessage, result.IsStreamConflict));
        string Header(string name) => rig.Last!.Headers.GetValues(name).Single();
        // The expected signature is rebuilt from the timestamp header the client actually sent, so
        // the check does not depend on the clock; app, token and secret are the values the rig's
        // credentials are expected to carry.
        string toSign = SmSigner.StringToSign("POST", "/player/log/k1", "{\"value\":\"5\"}", long.Parse(Header(SmApiClient.TimestampHeader)), "app", "token");
        Assert.Equal(SmSigner.Sign("secret", toSign), Header(SmApiClient.SignatureHeader));
    }
}
