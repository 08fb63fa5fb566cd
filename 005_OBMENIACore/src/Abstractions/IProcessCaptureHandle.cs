namespace OBMENIA.Core.Abstractions;

/// <summary>
/// A live per-process loopback attachment for one player. Disposing it tears the
/// capture down.
/// </summary>
public interface IProcessCaptureHandle : IDisposable
{
    /// <summary>
    /// Capture belongs to one player; PlayerId ties it back for Detach.
    /// </summary>
    Guid PlayerId { get; }
    /// <summary>
    /// A BASS push stream that the captured audio is fed into; it is valid only until the handle is
    /// disposed.
    /// </summary>
    int PushStreamHandle { get; }
    /// <summary>
    /// Process id actually attached, which may differ from the hint passed to TryAttach.
    /// </summary>
    uint AttachedPid { get; }
    /// <summary>
    /// Format of the captured audio; the consumer resamples if it differs from the engine rate.
    /// </summary>
    int SampleRate { get; }
    int Channels { get; }
}
