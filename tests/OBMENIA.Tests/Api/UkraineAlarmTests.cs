/*
 * Runs UkraineAlarmMonitor against the app's real scheduler, event publisher and region tree. Its
 * HTTP client gets canned responses from an in-memory handler, so no request leaves the process.
 * The tests call PollOnceAsync by hand instead of waiting for a timer, and each one sets the
 * licence check itself. Each poll updates `Current`, may publish a status event and may fire
 * air-alert tasks. Each test checks all three. A separate test checks how the client maps HTTP
 * failures to error values.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Api.UkraineAlarm;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Tests.Api;

/// <summary>
/// The alarm monitor on the app's scheduler, events and region data, polling through the real client
/// whose HTTP handler serves the test's snapshots (nothing leaves the process). The licence predicate
/// is set by each test.
/// </summary>
[Collection(nameof(ApiApp))]
public sealed class UkraineAlarmTests(ApiApp app)
{
    /// <summary>
    /// One active AIR alert at Red level, in region "14".
    /// </summary>
    private const string KyivOblastRed = """[{"regionId":"14","activeAlerts":[{"type":"AIR","activeAlertLevels":[{"alertLevel":"Red"}]}]}]""";

    [Fact]
    public async Task Monitor_follows_the_alerts_and_fires_matching_tasks_once_per_transition()
    {
        // The sequence of responses is: no alerts, alert, the same alert again, then no alerts.
        // The repeated alert must not fire tasks a second time.
        var handler = new AlarmHandler(HttpStatusCode.OK, "[]");
        var scheduler = app.Services.GetRequiredService<IScheduler>();
        var onAlert = await AirAlertTaskAsync(scheduler, "14", AirAlertBecomes.AnyAlert);
        var onClear = await AirAlertTaskAsync(scheduler, "14", AirAlertBecomes.AllClear);
        var elsewhere = await AirAlertTaskAsync(scheduler, "31", AirAlertBecomes.AnyAlert);
        var monitor = Monitor(handler);
        // The monitor starts out unlicensed, so the licence check is switched on before the first
        // poll.
        monitor.SetLicenseCheck(() => true);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var events = app.Services.GetRequiredService<IEventPublisher>().SubscribeAsync<UkraineAlarmStatusChangedEvent>(stop.Token).GetAsyncEnumerator();
        var firstEvent = events.MoveNextAsync();
        try
        {
            await monitor.PollOnceAsync(CancellationToken.None);
            handler.Body = KyivOblastRed;
            await monitor.PollOnceAsync(CancellationToken.None);
            await monitor.PollOnceAsync(CancellationToken.None);
            var duringAlert = monitor.Current;
            handler.Body = "[]";
            await monitor.PollOnceAsync(CancellationToken.None);

            // State stays Ok during an alert; the alert shows up only in ActiveRegions, which
            // counts one region.
            Assert.Equal((UkraineAlarmState.Ok, 1), (duringAlert.State, duringAlert.ActiveRegions));
            Assert.Equal((UkraineAlarmState.Ok, 0), (monitor.Current.State, monitor.Current.ActiveRegions));
            // Only the first two status events are checked: "Ok" with 0 regions, then "Ok" with 1.
            Assert.True(await firstEvent);
            Assert.Equal(("Ok", 0), (events.Current.State, events.Current.ActiveRegions));
            Assert.True(await events.MoveNextAsync());
            Assert.Equal(("Ok", 1), (events.Current.State, events.Current.ActiveRegions));
            // Each region-14 task has run once, for its one transition, and the region-31 task has
            // not run.
            Assert.Equal(1, (await scheduler.GetTaskByIdAsync(onAlert))!.ExecutionCount);
            Assert.Equal(1, (await scheduler.GetTaskByIdAsync(onClear))!.ExecutionCount);
            Assert.Equal(0, (await scheduler.GetTaskByIdAsync(elsewhere))!.ExecutionCount);
        }
        finally
        {
            await events.DisposeAsync();
            foreach (var id in new[] { onAlert, onClear, elsewhere }) await scheduler.DeleteTaskAsync(id);
        }
    }

    [Fact]
    public async Task A_refused_key_gives_invalid_key_and_an_unlicensed_monitor_does_not_poll()
    {
        // Every request gets 401, which the monitor should report as InvalidKey.
        var handler = new AlarmHandler(HttpStatusCode.Unauthorized, "");
        var scheduler = app.Services.GetRequiredService<IScheduler>();
        var task = await AirAlertTaskAsync(scheduler, "14", AirAlertBecomes.Red);
        var monitor = Monitor(handler);
        try
        {
            await monitor.PollOnceAsync(CancellationToken.None);
            var unlicensed = monitor.Current.State;
            monitor.SetLicenseCheck(() => true);
            await monitor.PollOnceAsync(CancellationToken.None);

            Assert.Equal(UkraineAlarmState.NotLicensed, unlicensed);
            Assert.Equal(UkraineAlarmState.InvalidKey, monitor.Current.State);
            // A single request shows that the poll made while unlicensed did not reach the client.
            Assert.Equal(1, handler.Requests);
        }
        finally
        {
            await scheduler.DeleteTaskAsync(task);
        }
    }

    [Fact]
    public async Task Client_reports_rate_limit_malformed_body_and_unreachable_service()
    {
        // A 429 with Retry-After set to 90 seconds must give the RateLimited error and a 90-second
        // RetryAfter.
        var limited = await Client(new AlarmHandler((HttpStatusCode)429, "") { RetryAfter = 90 }).GetAlertsAsync("k", CancellationToken.None);
        var malformed = await Client(new AlarmHandler(HttpStatusCode.OK, "{not json")).GetAlertsAsync("k", CancellationToken.None);
        // A real HttpClientHandler pointed at a loopback port with no server, so the request fails
        // and the client should report Unreachable.
        var unreachable = await new UkraineAlarmClient(new Factory(new HttpClientHandler()), Config("http://127.0.0.1:9/"))
            .GetAlertsAsync("k", CancellationToken.None);

        Assert.Equal((UkraineAlarmError.RateLimited, TimeSpan.FromSeconds(90)), (limited.Error, limited.RetryAfter));
        Assert.Equal(UkraineAlarmError.Malformed, malformed.Error);
        Assert.Equal(UkraineAlarmError.Unreachable, unreachable.Error);
    }

    /// <summary>
    /// Builds a monitor that uses its own client and key store but the app's scheduler, events and
    /// regions. Its licence check starts as false.
    /// </summary>
    private UkraineAlarmMonitor Monitor(AlarmHandler handler) => new(
        Client(handler),
        app.Services.GetRequiredService<IScheduler>(),
        app.Services.GetRequiredService<IEventPublisher>(),
        app.Services.GetRequiredService<RegionTree>(),
        TimeProvider.System,
        NullLogger<UkraineAlarmMonitor>.Instance,
        new KeyStore(),
        () => false);

    /// <summary>
    /// The URL is only configuration here: the handler answers every request, so nothing is sent to
    /// it.
    /// </summary>
    private static UkraineAlarmClient Client(AlarmHandler handler) => new(new Factory(handler), Config("http://127.0.0.1:9/"));

    private static IConfiguration Config(string url) =>
        new ConfigurationBuilder().AddInMemoryCollection([new(UkraineAlarmClient.ApiUrlSetting, url)]).Build();

    /// <summary>
    /// Creates an enabled task that is triggered by an air alert in one region, for the given
    /// transition. Tests use its ExecutionCount to see if it fired.
    /// </summary>
    private static async Task<Guid> AirAlertTaskAsync(IScheduler scheduler, string region, AirAlertBecomes becomes)
    {
        var task = await scheduler.CreateTaskAsync(new ScheduledTask
        {
            Id = Guid.NewGuid(),
            Name = $"Air alert {region} {becomes}",
            IsEnabled = true,
            TriggerType = TriggerType.AirAlert,
            TriggerConfig = new AirAlertTriggerConfig([region], [], becomes, 0, false).ToJson(),
            ActionType = ActionType.EnableTask,
        });
        return task.Id;
    }

    /// <summary>
    /// Returns a fixed status code with the current Body, which tests may change between polls, and
    /// counts every request.
    /// </summary>
    private sealed class AlarmHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string Body { get; set; } = body;
        public int? RetryAfter { get; init; }
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            var response = new HttpResponseMessage(status) { Content = new StringContent(Body) };
            // Sends Retry-After as a number of seconds.
            if (RetryAfter is { } seconds) response.Headers.RetryAfter = new(TimeSpan.FromSeconds(seconds));
            return Task.FromResult(response);
        }
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler: false keeps the shared handler usable after any client created from it
        /// is disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>
    /// Always returns the same key. Set does nothing, and the Changed accessors are empty, so
    /// handlers added to it are dropped.
    /// </summary>
    private sealed class KeyStore : IUkraineAlarmKeyStore
    {
        public string? Get() => "test-key";
        public void Set(string key) { }
        public event Action? Changed { add { } remove { } }
    }
}
