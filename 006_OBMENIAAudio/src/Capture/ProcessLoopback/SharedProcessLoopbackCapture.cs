/*
 * Shares one process-loopback capture among several players. A single ProcessLoopbackCapture is
 * started for a PID with FanOut as its frame handler, and FanOut writes each block to every
 * subscriber's BASS push stream. Subscribers are added and removed under _lock. RemoveSubscriber
 * reports when the list becomes empty, so the caller can then stop the capture.
 */
using System.Runtime.InteropServices;
using ManagedBass;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Audio.Capture.ProcessLoopback;

internal sealed class SharedProcessLoopbackCapture : IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _subscribers. FanOut holds it for a whole block, so the list cannot change
    /// mid-iteration and a removed subscriber gets no data once RemoveSubscriber returns.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<Subscriber> _subscribers = [];
    private ProcessLoopbackCapture? _capture;

    public string ExeName { get; }
    public uint CurrentPid { get; private set; }
    /// <summary>
    /// Zero before StartAsync completes and after StopAsync.
    /// </summary>
    public int SampleRate => _capture?.SampleRate ?? 0;
    public int Channels => _capture?.Channels ?? 0;
    public bool IsRunning => _capture is not null;

    /// <summary>Per-player destination of a shared capture.</summary>
    public readonly struct Subscriber
    {
        public Guid PlayerId { get; init; }
        public int PushStreamHandle { get; init; }
    }

    public SharedProcessLoopbackCapture(ILogger logger, string exeName)
    {
        _logger = logger;
        ExeName = exeName;
    }

    public async Task StartAsync(uint pid, CancellationToken ct = default)
    {
        // If a capture already exists, a second start is ignored, even for a different pid.
        if (_capture is not null)
        {
            return;
        }
        CurrentPid = pid;
        var capture = new ProcessLoopbackCapture(_logger, FanOut);
        await capture.StartAsync(pid, ct).ConfigureAwait(false);
        // Publish only after StartAsync so concurrent readers can rely on _capture alone.
        _capture = capture;
    }

    /// <summary>
    /// Runs on the capture thread and writes the same buffer to each stream. A backlogged stream
    /// skips this block while the others still receive it.
    /// </summary>
    private void FanOut(nint buffer, int byteCount, bool silent)
    {
        lock (_lock)
        {
            foreach (var s in _subscribers)
            {
                if (PushStreamGuard.IsBacklogged(s.PushStreamHandle))
                {
                    continue;
                }
                Bass.StreamPutData(s.PushStreamHandle, buffer, byteCount);
            }
        }
    }

    public void AddSubscriber(Subscriber subscriber)
    {
        lock (_lock)
        {
            _subscribers.Add(subscriber);
        }
        _logger.LogDebug("ProcessLoopback[{Exe}]: +subscriber player={Player}, total={Count}",
            ExeName, subscriber.PlayerId, _subscribers.Count);
    }

    /// <summary>True when the last subscriber leaves and the session becomes idle.</summary>
    public bool RemoveSubscriber(Guid playerId)
    {
        lock (_lock)
        {
            // Only the first entry with this player ID is removed.
            int i = _subscribers.FindIndex(s => s.PlayerId == playerId);
            if (i < 0)
            {
                return false;
            }
            _subscribers.RemoveAt(i);
            // An unknown ID returns false, even when the list is already empty.
            return _subscribers.Count == 0;
        }
    }

    public int SubscriberCount { get { lock (_lock) { return _subscribers.Count; } } }

    public async Task StopAsync()
    {
        // Unpublish first so FanOut stops pushing to a stream the caller will free.
        ProcessLoopbackCapture? capture = _capture;
        _capture = null;
        if (capture is not null)
        {
            await capture.StopAsync().ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Stops only the capture; subscribers and their push streams are left as they are.
        StopAsync().GetAwaiter().GetResult();
    }
}
