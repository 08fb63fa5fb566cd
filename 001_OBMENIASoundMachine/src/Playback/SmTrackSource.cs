using System.Globalization;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.SoundMachine.Api;
using OBMENIA.SoundMachine.Session;

namespace OBMENIA.SoundMachine.Playback;

/// <summary>Produces the next track from a SoundMachine source, one at a time.</summary>
internal sealed class SmTrackSource
{
    /// <summary>How long to wait before retrying after a fetch failed.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);

    /// <summary>Longer when there is simply nothing to play, as against the queue refusing to grow.</summary>
    public static readonly TimeSpan NothingScheduledRetryDelay = TimeSpan.FromMinutes(1);
    private readonly CancellationTokenSource _cts = new();
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly Action<SoundMachineSessionState, string?> _onState;
    private readonly Action<SoundMachineException> _onTerminal;
    private readonly string _streamId;
    private readonly Lock _gate = new();
    private readonly SmSession _session;
    private bool _stopped;
    private SoundMachineTrack? _next;
    private Task? _prefetch;
    private CancellationTokenSource? _wake;
    private SoundMachineSourceKind _kind;
    private string _sourceId;

    public SmTrackSource(
        SmSession session, SoundMachineSourceKind kind, string sourceId, string streamId,
        TimeProvider time, ILogger logger,
        Action<SoundMachineSessionState, string?> onState,
        Action<SoundMachineException> onTerminal)
    {
        _session = session;
        _kind = kind;
        _sourceId = sourceId;
        _streamId = streamId;
        _time = time;
        _logger = logger;
        _onState = onState;
        _onTerminal = onTerminal;
    }

    /// <summary>The source currently being fetched from.</summary>
    /// <remarks>
    /// Set from another thread when a new source is play between producing one track and the
    /// next, so it is read under the gate rather than copied once at the start.
    /// </remarks>
    private (SoundMachineSourceKind Kind, string SourceId) CurrentSource
    {
        get { using (_gate.EnterScope()) return (_kind, _sourceId); }
    }

    /// <summary>Whether a track is already waiting.</summary>
    internal bool HasPrefetched { get { using (_gate.EnterScope()) return _next is not null; } }

    /// <summary>Whether the player has stopped this source.</summary>
    public bool IsStopped { get { using (_gate.EnterScope()) return _stopped; } }

    /// <summary>Whether the producer is parked waiting to retry.</summary>
    internal bool IsWaitingToRetry { get { using (_gate.EnterScope()) return _wake is not null; } }

    /// <summary>Produces the first track and starts preparing the second.</summary>
    public Task<SoundMachineTrack> StartAsync(CancellationToken cancellationToken) =>
        StartAsync(takeStream: true, cancellationToken);

    /// <summary>Produces the first track and starts preparing the second.</summary>
    /// <param name="takeStream">False when the caller controls migration itself.</param>
    public async Task<SoundMachineTrack> StartAsync(bool takeStream, CancellationToken cancellationToken)
    {
        using CancellationTokenSource linked = LinkToStop(cancellationToken);
        await _session.EnsureStreamingAsync(takeStream, linked.Token);
        (SoundMachineSourceKind kind, string sourceId) = CurrentSource;
        SoundMachineTrack? track = await FetchOneAsync(kind, sourceId, linked.Token);
        if (track is null)
        {
            throw new SoundMachineException(SoundMachineSessionState.Error, "SoundMachine returned no track for this source");
        }
        // A stop during the first fetch discards the track instead of starting playback.
        ThrowIfStopped(linked.Token);
        StartPrefetch();
        return track;
    }

    /// <summary>Returns the prefetched track, waiting for it if it is not ready.</summary>
    /// <remarks>
    /// Called when the current track ends, so it waits out a failure with the engine's backoff
    /// rather than failing: ending playback on a bad network is the wrong outcome for a queue
    /// that runs for a day.
    /// </remarks>
    public async Task<SoundMachineTrack> NextAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource linked = LinkToStop(cancellationToken);
        while (true)
        {
            Task? prefetch;
            using (_gate.EnterScope())
            {
                prefetch = _prefetch;
            }
            if (prefetch is not null)
            {
                // Waits for a running prefetch first so the fetch below does not race it for the
                // same queue item.
                await prefetch.WaitAsync(linked.Token);
            }

            if (TryTake(out SoundMachineTrack? track))
            {
                return track;
            }

            try
            {
                (SoundMachineSourceKind kind, string sourceId) = CurrentSource;
                // No prefetched track, or it was stale, so one is fetched inline using the source
                // as it stands now.
                SoundMachineTrack? fetched = await FetchOneAsync(kind, sourceId, linked.Token);
                if (fetched is not null)
                {
                    ThrowIfStopped(linked.Token);
                    _onState(SoundMachineSessionState.Playing, null);
                    StartPrefetch();
                    return fetched;
                }
            }
            catch (SoundMachineException exception) when (exception.IsTransient)
            {
                ThrowIfStopped(linked.Token);
                // Nothing scheduled waits the longer delay and skips the shorter one below, which
                // applies to other transient failures and to an empty reply.
                if (exception.State == SoundMachineSessionState.NothingScheduled)
                {
                    _onState(SoundMachineSessionState.NothingScheduled, exception.Message);
                    await WaitOrWakeAsync(NothingScheduledRetryDelay, linked.Token);
                    continue;
                }
                _onState(SoundMachineSessionState.WaitingForNetwork, exception.Message);
            }

            // Also reached when the fetch returned no track without an error.
            await WaitOrWakeAsync(RetryDelay, linked.Token);
        }
    }

    /// <summary>Cuts a retry wait short when the player has new work for the producer.</summary>
    /// <remarks>
    /// Giving up rather than parking: parked on a long retry, the producer would not notice a
    /// change of source, and the player would wait out a delay it cannot see the end of.
    /// </remarks>
    public void Wake()
    {
        using (_gate.EnterScope())
        {
            // Only a parked producer is affected; with no wait under way this does nothing.
            _wake?.CancelAsync();
        }
    }

    private async Task WaitOrWakeAsync(TimeSpan delay, CancellationToken stopToken)
    {
        CancellationTokenSource wake;
        using (_gate.EnterScope())
        {
            // A fresh source per wait; Wake cancels whichever is current, and the finally clears
            // it only if no later wait has replaced it.
            _wake = wake = new CancellationTokenSource();
        }
        using CancellationTokenSource both = CancellationTokenSource.CreateLinkedTokenSource(stopToken, wake.Token);
        try
        {
            await Task.Delay(delay, _time, both.Token);
        }
        catch (OperationCanceledException) when (!stopToken.IsCancellationRequested)
        {
            // Woken by the player.
        }
        finally
        {
            using (_gate.EnterScope())
            {
                if (ReferenceEquals(_wake, wake))
                {
                    _wake = null;
                }
            }
            wake.Dispose();
        }
    }

    /// <summary>Takes the prefetched track without waiting, if it is there.</summary>
    /// <remarks>
    /// Used when the play engine is about to switch tracks itself, so that the switch waits
    /// for a transition rather than for the network.
    /// </remarks>
    public bool TryTake([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SoundMachineTrack? track)
    {
        using (_gate.EnterScope())
        {
            track = _next;
            _next = null;
            // A stale track is dropped, not returned, and the prefetch started below replaces it.
            if (track is not null && track.IsStale(_time.GetUtcNow()))
            {
                // Its download address would refuse it. Fetching one now takes one round trip.
                track = null;
            }
        }

        if (track is null)
        {
            return false;
        }
        // Taking the waiting track frees the slot, so the one after it is prepared at once.
        StartPrefetch();
        return true;
    }

    /// <summary>Switches to another source, discarding anything prefetched for the old one.</summary>
    public void SetSource(SoundMachineSourceKind kind, string sourceId)
    {
        using (_gate.EnterScope())
        {
            _kind = kind;
            _sourceId = sourceId;
            // A track prefetched for the old source must not play after the switch.
            _next = null;
        }
    }

    /// <summary>Stops producing and cancels any fetch in flight.</summary>
    public void Stop()
    {
        using (_gate.EnterScope())
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            _next = null;
            // Cleared so NextAsync does not wait on a prefetch that is being cancelled.
            _prefetch = null;
        }
        // Cancelled outside the gate; callbacks run by the cancellation could otherwise contend
        // for it.
        _cts.Cancel();
    }

    private CancellationTokenSource LinkToStop(CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
    }

    private void ThrowIfStopped(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Also throws when the caller's token is live but Stop has already run.
        if (IsStopped)
        {
            throw new OperationCanceledException("SoundMachine source stopped", token);
        }
    }

    // -- Prefetch -------------------------------------------------------

    private void StartPrefetch()
    {
        (SoundMachineSourceKind kind, string sourceId, CancellationToken token) source;
        using (_gate.EnterScope())
        {
            // At most one prefetch runs and at most one track waits; a finished prefetch task may
            // be replaced, a running one may not.
            if (_stopped || _next is not null || _prefetch is { IsCompleted: false })
            {
                return;
            }
            // Source and token are captured under the gate so the prefetch fetches for the source
            // current when it started.
            source = (_kind, _sourceId, _cts.Token);
            // Runs on the thread pool so the caller returns without waiting for any of the fetch.
            _prefetch = Task.Run(() => PrefetchAsync(source), CancellationToken.None);
        }
    }

    private async Task PrefetchAsync((SoundMachineSourceKind kind, string sourceId, CancellationToken token) source)
    {
        try
        {
            SoundMachineTrack? track = await FetchOneAsync(source.kind, source.sourceId, source.token);
            using (_gate.EnterScope())
            {
                // A track fetched for a source that has since changed, or after a stop, is
                // discarded rather than offered as the next track.
                if (track is not null && !source.token.IsCancellationRequested &&
                    _kind == source.kind && _sourceId == source.sourceId)
                {
                    _next = track;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped or the source changed.
        }
        catch (SoundMachineException exception) when (!exception.IsTransient)
        {
            // Terminal, and nobody waits on a prefetch: the next NextAsync would refetch
            // inline and throw too late or in the wrong place. Surface it at once.
            if (!source.token.IsCancellationRequested && !IsStopped)
            {
                _onTerminal(exception);
            }
        }
        catch (Exception exception)
        {
            // NextAsync will fetch inline and handle it there.
            _logger.LogDebug(exception, "SoundMachine prefetch failed; will retry when the next track is needed");
        }
    }

    // -- Queue path -----------------------------------------------------

    internal static string FillPath(SoundMachineSourceKind kind, string sourceId, string streamId) => kind == SoundMachineSourceKind.Mix
        ? $"/queue/fill/mix/{Uri.EscapeDataString(sourceId)}/stream/{streamId}/incltimedmsgs"
        : $"/queue/fill/playlist/{Uri.EscapeDataString(sourceId)}/stream/{streamId}/incltimedmsgs";

    internal static string ItemPath(string streamId) => "/queue/getitem/stream/" + streamId;

    private async Task<SoundMachineTrack?> FetchOneAsync(SoundMachineSourceKind kind, string sourceId, CancellationToken cancellationToken)
    {
        // Passes false so a fetch never takes the stream over itself; only StartAsync decides
        // that.
        await _session.EnsureStreamingAsync(takeStream: false, cancellationToken);
        SmResult fill = await _session.FillQueueAsync(FillPath(kind, sourceId, _streamId), cancellationToken);
        EnsureOk(fill, "queue/fill");

        SmResult item = await _session.CallAsync(HttpMethod.Get, ItemPath(_streamId), body: null, cancellationToken);
        EnsureOk(item, "queue/getitem");

        // Only the first parsed track is used; an empty reply yields null, not an error.
        return SmParser.ParseTracks(item.Json, _time.GetUtcNow()).FirstOrDefault();
    }

    private void EnsureOk(SmResult result, string what)
    {
        if (result.IsOk)
        {
            return;
        }

        _logger.LogInformation(
            "SoundMachine {What} refused: HTTP {Status}, error_code {Code}: {Message}",
            what, result.Status, result.ErrorCode, result.ErrorMessage);

        // Nothing scheduled is thrown as its own state so NextAsync can wait the longer delay for
        // it.
        if (result.IsNothingScheduled)
        {
            throw new SoundMachineException(SoundMachineSessionState.NothingScheduled, result.ErrorMessage);
        }

        throw new SoundMachineException(
            SoundMachineSessionState.Error,
            result.ErrorMessage ?? $"SoundMachine {what} failed ({result.ErrorCode ?? result.Status.ToString(CultureInfo.InvariantCulture)})");
    }
}
