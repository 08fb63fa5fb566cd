/*
 * Contract for one playable, disposable audio source: its id, source, format, duration and
 * position are read as properties, and it is driven by async play, pause, stop and seek calls.
 */
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Abstractions;

public interface IAudioStream : IDisposable
{
    Guid Id { get; }
    string Source { get; }
    AudioFormat Format { get; }
    Duration Duration { get; }
    Duration Position { get; }
    bool IsStream { get; }

    Task PlayAsync(CancellationToken cancellationToken = default);
    Task PauseAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The seek target is the same Duration type that Position reports.
    /// </summary>
    Task SeekAsync(Duration position, CancellationToken cancellationToken = default);
    bool HasEnded { get; }
}
