using ManagedBass;
using ManagedBass.Wasapi;

namespace OBMENIA.Audio;

/// <summary>
/// Shared guard for pushing encoded chunks into a BASS <see cref="BassFlags.Decode"/>
/// push-stream. A push-stream's data queue is bounded. Once its decoding channel stops being
/// serviced, the queue keeps growing, and pushing more only deepens it.
///
/// <c>StreamPutData</c> with a null data pointer and zero length queries the queued length
/// without enqueuing anything.
/// </summary>
internal static class PushStreamGuard
{
   /// <summary>2 MB of queued data. Past this a stream's decoding channel is being
   /// starved and pushing more only deepens the queue.</summary>
   public const int MaxQueuedBytes = 2 * 1024 * 1024;

   /// <summary>True when <paramref name="pushStreamHandle"/> has at least
   /// <see cref="MaxQueuedBytes"/> queued, so nothing more should be pushed until its channel
   /// has been serviced. A failed query (negative length) does not count as a backlog.</summary>
   public static bool IsBacklogged(int pushStreamHandle)
      => Bass.StreamPutData(pushStreamHandle, IntPtr.Zero, 0) >= MaxQueuedBytes;
}
