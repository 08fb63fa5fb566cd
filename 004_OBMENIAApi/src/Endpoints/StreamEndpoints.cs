using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Serialization;
using OBMENIA.Audio.Services;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Server-Sent Events endpoints for real-time state updates and VU meter data.
/// </summary>
public static class StreamEndpoints
{
    // How often the SSE stream sends an SSE-comment heartbeat (`: heartbeat`)
    // when no domain event is flowing. Different from the level-update cadence
    // (which is driven by the audio engine). 60s is long enough that real
    // events dominate the channel yet frequent enough to keep idle-cull
    // infrastructure (reverse proxies, cloud LBs, browser visibility throttle)
    // happy. SSE comments are invisible to EventSource — they update no
    // state and fire no onmessage event.
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);

    public static void MapStreamEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/stream")
            .WithTags("Streaming");

        group.MapGet("/events", StreamEvents)
            .WithName("StreamEvents")
            .WithSummary("Subscribe to all entity changes and state updates via Server-Sent Events (SSE)")
            .WithDescription("Returns a continuous stream of domain events including player state changes, zone volume changes, routing changes, etc. Use EventSource to consume this endpoint.")
            .Produces(200, contentType: "text/event-stream");

        group.MapGet("/levels", StreamLevels)
            .WithName("StreamLevels")
            .WithSummary("Subscribe to VU meter level updates via Server-Sent Events (SSE)")
            .WithDescription("Returns a high-frequency stream of VU meter data for all zones. Updates are sent every 100ms by default; pass ?intervalMs=N (100-2000) to thin the stream for slower clients. Use EventSource to consume this endpoint.")
            .Produces(200, contentType: "text/event-stream");

        group.MapGet("/player/{id}", StreamPlayerEvents)
            .WithName("StreamPlayerEvents")
            .WithSummary("Subscribe to events for a specific player via Server-Sent Events (SSE)")
            .WithDescription("Returns a continuous stream of events related to a specific player (state changes, position updates, etc.).")
            .Produces(200, contentType: "text/event-stream");
    }

    /// <summary>
    /// Streams every domain event except level frames, each filtered by the caller's scope.
    /// </summary>
    private static async Task StreamEvents(
        [FromServices] IEventPublisher eventPublisher,
        [FromServices] AuthContext authContext,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // Bootstrap path: EventSource can't carry an Authorization header, so
        // any caller authenticated via the API key (which flows as a URL
        // query parameter) reaches here. No-auth deployments stream too.
        if (authContext.RequireAuth()) { context.Response.StatusCode = 401; return; }

        // Headers have to be set before the first write. The connected comment commits them and
        // they cannot change afterwards.
        context.Response.Headers.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        // This header asks nginx-style reverse proxies not to buffer the response.
        context.Response.Headers["X-Accel-Buffering"] = "no";

        // Tell the host to stop buffering — otherwise Kestrel/IIS may hold
        // bytes back until a low-water mark is reached, breaking the
        // real-time guarantee of SSE.
        var features = context.Features.Get<IHttpResponseBodyFeature>();
        // The body feature may be absent, hence the null-conditional call.
        features?.DisableBuffering();

        try
        {
            await StreamWithHeartbeatAsync(
                context,
                eventPublisher.SubscribeToAllAsync(cancellationToken),
                evt => evt switch
                {
                    LevelUpdateEvent => null,
                    _ when !ShouldSendEvent(evt, authContext) => null,
                    _ => ((string EventType, string Payload)?)(evt.EventType, SerializeEvent(evt)),
                },
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Client disconnected - expected
        }
    }

    /// <summary>
    /// Streams level frames, thinned per connection and projected down to the caller's players and
    /// zones.
    /// </summary>
    private static async Task StreamLevels(
        [FromServices] LevelMeteringService levelMeteringService,
        [FromServices] AuthContext authContext,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // Bootstrap path: EventSource can't carry an Authorization header, so
        // any caller authenticated via the API key (which flows as a URL
        // query parameter) reaches here. No-auth deployments stream too.
        if (authContext.RequireAuth()) { context.Response.StatusCode = 401; return; }

        context.Response.Headers.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        context.Response.Headers["X-Accel-Buffering"] = "no";

        var features = context.Features.Get<IHttpResponseBodyFeature>();
        features?.DisableBuffering();

        // Auth disabled or admin scope sends the frame unfiltered, the same bypass ShouldSendEvent
        // applies.
        var needsFiltering = authContext.AuthEnabled && !authContext.IsAdmin;

        // ?intervalMs=N thins the stream to once per N ms (clamped to 100-2000ms).
        // Level updates themselves are always produced at 100ms by the audio
        // engine — we just drop ones that arrive within the requested window.
        var intervalMs = ClampLevelsInterval(context.Request.Query["intervalMs"]);
        // This timestamp is captured by the formatter closure, so each connection throttles on its
        // own. It is updated only when a frame is forwarded. With intervalMs=250 and frames every
        // 100ms, frames at 0 and 300 are sent and 100 and 200 are dropped, giving an effective
        // 300ms cadence.
        DateTime? lastSentUtc = null;

        try
        {
            await StreamWithHeartbeatAsync(
                context,
                levelMeteringService.SubscribeAsync(cancellationToken),
                evt =>
                {
                    var now = DateTime.UtcNow;
                    if (!ShouldForward(lastSentUtc, now, intervalMs)) return null;
                    lastSentUtc = now;

                    var scoped = needsFiltering
                        ? FilterLevelsForScope(evt, authContext.CanAccessPlayer, authContext.CanAccessZone)
                        : evt;
                    var payload = JsonSerializer.Serialize(scoped, ApiJsonContext.Default.LevelUpdateEvent);
                    return (nameof(LevelUpdateEvent), payload);
                },
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Client disconnected - expected
        }
    }

    /// <summary>
    /// Project a LevelUpdateEvent down to scope-visible keys. Absent keys are
    /// simply missing from the output rather than null-valued — clients that
    /// only care about their own zones get a tight frame.
    /// </summary>
    internal static LevelUpdateEvent FilterLevelsForScope(
        LevelUpdateEvent evt,
        Func<Guid, bool> canAccessPlayer,
        Func<Guid, bool> canAccessZone)
    {
        // Guid.Parse throws FormatException on any key that is not a GUID string, which ends the
        // stream. AGC is filtered first so the empty check below sees only the visible entries.
        var agc = evt.Agc?.Where(kv => canAccessPlayer(Guid.Parse(kv.Key))).ToDictionary(kv => kv.Key, kv => kv.Value);

        return new LevelUpdateEvent
        {
            Levels = evt.Levels
                .Where(kv => canAccessPlayer(Guid.Parse(kv.Key)))
                .ToDictionary(kv => kv.Key, kv => kv.Value),
            ZoneLevels = evt.ZoneLevels
                .Where(kv => canAccessZone(Guid.Parse(kv.Key)))
                .ToDictionary(kv => kv.Key, kv => kv.Value),
            Positions = evt.Positions
                .Where(kv => canAccessPlayer(Guid.Parse(kv.Key)))
                .ToDictionary(kv => kv.Key, kv => kv.Value),
            // Empty per-player AGC dicts surface as null.
            Agc = agc is { Count: > 0 } ? agc : null,
        };
    }

    private static async Task StreamPlayerEvents(
        [FromServices] IEventPublisher eventPublisher,
        [FromServices] AuthContext authContext,
        HttpContext context,
        [FromRoute] Guid id,
        CancellationToken cancellationToken)
    {
        // Bootstrap path: EventSource can't carry an Authorization header, so
        // any caller authenticated via the API key (which flows as a URL
        // query parameter) reaches here. No-auth deployments stream too.
        if (authContext.RequireAuth()) { context.Response.StatusCode = 401; return; }
        // Both status checks run before any SSE header or byte is written, so the client gets a
        // plain 401 or 403. An unauthenticated caller always gets 401, never 403.
        if (!authContext.CanAccessPlayer(id)) { context.Response.StatusCode = 403; return; }

        context.Response.Headers.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        context.Response.Headers["X-Accel-Buffering"] = "no";

        var features = context.Features.Get<IHttpResponseBodyFeature>();
        features?.DisableBuffering();

        try
        {
            await StreamWithHeartbeatAsync(
                context,
                eventPublisher.SubscribeToAllAsync(cancellationToken),
                evt =>
                {
                    // Only these four types reach the per-player stream. Other player-scoped
                    // events are never forwarded here. ShouldSendEvent is not consulted, because
                    // access to this one player was checked above.
                    var isForPlayer = evt switch
                    {
                        PlayerStateChangedEvent e => e.PlayerId == id,
                        PlayerFailoverChangedEvent e => e.PlayerId == id,
                        PlayerVolumeChangedEvent e => e.PlayerId == id,
                        RoutingChangedEvent e => e.PlayerId == id,
                        _ => false
                    };
                    return isForPlayer ? (evt.EventType, SerializeEvent(evt)) : null;
                },
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Client disconnected - expected
        }
    }

    /// <summary>
    /// Drain a domain-event source to the response body, interleaving an SSE
    /// comment heartbeat every <see cref="HeartbeatInterval"/> when idle.
    /// Solves the "quiet station stops receiving events after a while" issue:
    /// browsers throttle hidden-tab SSE timers, reverse proxies and cloud
    /// load balancers idle-cull sockets with no traffic, and EventSource's
    /// auto-reconnect alone is too slow to recover. SSE comments (`: …`) are
    /// invisible to EventSource — they reset infrastructure idle timers and
    /// cost nothing client-side.
    /// </summary>
    internal static async Task StreamWithHeartbeatAsync<T>(
        HttpContext context,
        IAsyncEnumerable<T> source,
        Func<T, (string EventType, string Payload)?> format,
        CancellationToken cancellationToken)
    {
        // One-time comment flushes the response headers through HTTP/1.1
        // chunking (or HTTP/2 framing) so the browser's EventSource promotes
        // the readyState to OPEN immediately. Without it the connection stays
        // at CONNECTING until the first event or 60s heartbeat fires.
        await context.Response.WriteAsync(": connected\n\n", cancellationToken);
        // The flush pushes the headers and the connected comment out now instead of leaving them
        // buffered.
        await context.Response.Body.FlushAsync(cancellationToken);

        var enumerator = source.GetAsyncEnumerator(cancellationToken);
        // The pending MoveNextAsync task is carried across loop turns. When the heartbeat wins,
        // the same task is awaited again instead of starting a second MoveNextAsync while one is
        // still outstanding on the enumerator.
        var moveNext = enumerator.MoveNextAsync().AsTask();
        try
        {
            while (true)
            {
                // A fresh delay starts on every turn, so the 60s window restarts after each item
                // the source yields, including items the formatter drops.
                var heartbeat = Task.Delay(HeartbeatInterval, cancellationToken);
                var winner = await Task.WhenAny(moveNext, heartbeat);
                if (winner == heartbeat)
                {
                    // If the request was cancelled, this write throws OperationCanceledException,
                    // which the calling endpoint catches.
                    await context.Response.WriteAsync(": heartbeat\n\n", cancellationToken);
                    await context.Response.Body.FlushAsync(cancellationToken);
                    continue;
                }

                // Awaiting rethrows any source failure to the caller. A false result ends the
                // stream and completes the response normally.
                if (!await moveNext) break;

                var formatted = format(enumerator.Current);
                if (formatted is { } msg)
                {
                    await context.Response.WriteAsync($"event: {msg.EventType}\n", cancellationToken);
                    // Only one data: line is written, so Payload must not contain a line break. A
                    // multi-line payload would need one data: line per line.
                    await context.Response.WriteAsync($"data: {msg.Payload}\n\n", cancellationToken);
                    await context.Response.Body.FlushAsync(cancellationToken);
                }

                // The next MoveNextAsync starts only after Current has been formatted, because
                // Current is valid only until the enumerator advances.
                moveNext = enumerator.MoveNextAsync().AsTask();
            }
        }
        finally
        {
            // moveNext may still be pending. Observe it before DisposeAsync so no
            // detached Task leaks with an unobserved exception. Cancellation is
            // the expected path when the client disconnects.
            try { await moveNext; }
            catch (OperationCanceledException) { }
            catch { }

            // Disposal waits until moveNext has been observed, because disposing an async
            // enumerator with a MoveNextAsync still pending is not allowed.
            await enumerator.DisposeAsync();
        }
    }

    internal const int MinLevelsIntervalMs = 100;
    internal const int MaxLevelsIntervalMs = 2000;

    /// <summary>
    /// Parse and clamp a client-supplied throttle window. Non-numeric or absent
    /// values fall back to the service's natural cadence (100ms).
    /// </summary>
    internal static int ClampLevelsInterval(string? raw)
    {
        // Integer style accepts surrounding whitespace and a sign. "-5" parses and clamps to 100,
        // and "5000" clamps to 2000. A value outside the int range fails to parse and falls back
        // to 100, not 2000.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            // An absent query key, an empty value, or a repeated key (joined with a comma) all
            // land here.
            return MinLevelsIntervalMs;
        }
        if (parsed < MinLevelsIntervalMs) return MinLevelsIntervalMs;
        if (parsed > MaxLevelsIntervalMs) return MaxLevelsIntervalMs;
        return parsed;
    }

    /// <summary>
    /// Pure throttle predicate: should an event arriving at <paramref name="nowUtc"/>
    /// be forwarded given the last-sent timestamp and configured interval? The
    /// first event always passes.
    /// </summary>
    internal static bool ShouldForward(DateTime? lastSentUtc, DateTime nowUtc, int intervalMs)
    {
        if (lastSentUtc is null) return true;
        // The check uses >=, so a frame arriving exactly intervalMs after the last sent one is
        // forwarded.
        return (nowUtc - lastSentUtc.Value).TotalMilliseconds >= intervalMs;
    }

    private static string SerializeEvent(DomainEvent evt)
    {
        // Each subtype uses its own source-generated metadata so that its derived properties are
        // written. An unlisted subtype goes through the DomainEvent metadata instead.
        return evt switch
        {
            PlayerStateChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.PlayerStateChangedEvent),
            PlayerFailoverChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.PlayerFailoverChangedEvent),
            PlayerVolumeChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.PlayerVolumeChangedEvent),
            ZoneVolumeChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.ZoneVolumeChangedEvent),
            RoutingChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.RoutingChangedEvent),
            DuckingChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.DuckingChangedEvent),
            LevelUpdateEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.LevelUpdateEvent),
            JingleStateChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.JingleStateChangedEvent),
            TaskExecutedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.TaskExecutedEvent),
            TaskStateChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.TaskStateChangedEvent),
            LibraryUpdatedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.LibraryUpdatedEvent),
            LibraryScanProgressEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.LibraryScanProgressEvent),
            LibraryScanCompletedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.LibraryScanCompletedEvent),
            ZoneSettingsChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.ZoneSettingsChangedEvent),
            ZonesDeletedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.ZonesDeletedEvent),
            SettingsChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.SettingsChangedEvent),
            InternetStatusChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.InternetStatusChangedEvent),
            LicenseStatusChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.LicenseStatusChangedEvent),
            UkraineAlarmStatusChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.UkraineAlarmStatusChangedEvent),
            AudioDeviceAlertEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.AudioDeviceAlertEvent),
            PlayerAlertEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.PlayerAlertEvent),
            WorkspaceChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.WorkspaceChangedEvent),
            StreamZoneStatusChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.StreamZoneStatusChangedEvent),
            AirPlaySessionChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.AirPlaySessionChangedEvent),
            SoundMachineSessionChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.SoundMachineSessionChangedEvent),
            ProcessAttachmentChangedEvent e => JsonSerializer.Serialize(e, ApiJsonContext.Default.ProcessAttachmentChangedEvent),
            _ => JsonSerializer.Serialize(evt, ApiJsonContext.Default.DomainEvent)
        };
    }

    /// <summary>
    /// Determines whether a domain event should be forwarded to an SSE subscriber
    /// based on the caller's <see cref="AuthContext"/> scope. With auth disabled or
    /// admin scope, every event passes through.
    /// </summary>
    internal static bool ShouldSendEvent(DomainEvent evt, AuthContext authContext)
    {
        if (!authContext.AuthEnabled || authContext.IsAdmin)
            return true;

        // The default arm lets any unlisted event type reach every scoped client. A new player- or
        // zone-scoped event needs its own arm here to be filtered.
        return evt switch
        {
            PlayerStateChangedEvent e => authContext.CanAccessPlayer(e.PlayerId),
            PlayerFailoverChangedEvent e => authContext.CanAccessPlayer(e.PlayerId),
            PlayerVolumeChangedEvent e => authContext.CanAccessPlayer(e.PlayerId),
            RoutingChangedEvent e => authContext.CanAccessPlayer(e.PlayerId),
            AirPlaySessionChangedEvent e => authContext.CanAccessPlayer(e.PlayerId),
            SoundMachineSessionChangedEvent e => authContext.CanAccessPlayer(e.PlayerId),
            PlayerAlertEvent e => authContext.CanAccessPlayer(e.PlayerId),
            ProcessAttachmentChangedEvent e => authContext.CanAccessPlayer(e.PlayerId),
            DuckingChangedEvent e => authContext.CanAccessPlayer(e.SourcePlayerId)
                || System.Linq.Enumerable.Any(e.DuckedPlayerIds, id => authContext.CanAccessPlayer(id)),
            ZoneVolumeChangedEvent e => authContext.CanAccessZone(e.ZoneId),
            ZoneSettingsChangedEvent e => authContext.CanAccessZone(e.ZoneId),

            // JingleStateChangedEvent is intentionally sent to all SSE clients.
            JingleStateChangedEvent => true,

            // Library scan progress/completion events are withheld from
            // non-admin clients. Admin scope already bypasses this method.
            LibraryScanProgressEvent or LibraryScanCompletedEvent => false,

            UkraineAlarmStatusChangedEvent => false,

            _ => true
        };
    }
}
