using System.Net;

namespace OBMENIA.Api.Services.Discovery;

/// <summary>
/// Per-source sliding-window limit on discovery replies. The reply is larger than the probe, so
/// without a cap a spoofed source turns the beacon into a UDP amplifier against a third party.
/// </summary>
public sealed class DiscoveryReplyRateLimiter(TimeProvider time, int maxPerSecond = 5)
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    // A spoofed-source flood would otherwise grow this dictionary without bound. Clearing on overflow
    // is safe: the next hit from a real client just re-starts its window.
    private const int MaxTrackedSources = 256;

    private readonly Dictionary<IPAddress, Queue<DateTimeOffset>> _hits = new();

    /// <summary>Reserves a reply slot for <paramref name="source"/>; <c>false</c> when that source has
    /// already used its allowance for the current window. A denied probe records nothing, so a client
    /// retrying on a timer again succeeds once the window has rolled.</summary>
    public bool TryAcquire(IPAddress source)
    {
        DateTimeOffset now = time.GetUtcNow();

        // The map is cleared only when a new source would push it past the limit; sources already
        // tracked keep their windows.
        if (_hits.Count >= MaxTrackedSources && !_hits.ContainsKey(source))
        {
            _hits.Clear();
        }

        if (!_hits.TryGetValue(source, out Queue<DateTimeOffset>? window))
        {
            window = new Queue<DateTimeOffset>();
            _hits[source] = window;
        }

        // Timestamps older than one second are dropped. An entry exactly one second old still
        // counts, because the test is strictly greater than.
        while (window.Count > 0 && now - window.Peek() > Window)
        {
            window.Dequeue();
        }

        // With the default of 5, a sixth probe within one second is refused, and a refused probe
        // is never enqueued.
        if (window.Count >= maxPerSecond)
        {
            return false;
        }
        window.Enqueue(now);
        return true;
    }
}
