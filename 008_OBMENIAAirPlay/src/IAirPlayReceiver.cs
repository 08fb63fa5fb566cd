/*
 * The public contract for an AirPlay receiver: a lifecycle through StartAsync/StopAsync, reported
 * by State and StateChanged, and events carrying PCM, metadata, artwork and volume. A factory
 * creates receivers. Internally, IAirPlaySessionHost gives a session its host settings, lets it
 * claim or release its place, and receives its decoded output.
 */
using Microsoft.Extensions.Logging;
using OBMENIA.AirPlay.Mdns;
using OBMENIA.AirPlay.Net;

namespace OBMENIA.AirPlay;

/// <summary>
/// Receives a block of decoded interleaved 16-bit PCM.
/// </summary>
public delegate void AirPlayPcmHandler(ReadOnlySpan<byte> pcm);

public enum AirPlayReceiverState
{
    Stopped,
    Advertising,
    Connected,
    Error
}

public interface IAirPlayReceiver : IDisposable
{
    AirPlayReceiverState State { get; }
    string SenderName { get; }
    string LastError { get; }
    Task StartAsync(AirPlayEndpointOptions options, CancellationToken cancellationToken = default);
    Task StopAsync();
    event Action<AirPlayReceiverState, string> StateChanged;
    event AirPlayPcmHandler PcmAvailable;
    event Action<AirPlayMetadata> MetadataChanged;
    event Action<byte[], string> ArtworkChanged;
    event Action<float> VolumeChanged;
}

public interface IAirPlayReceiverFactory
{
    IAirPlayReceiver Create();
}

internal interface IAirPlaySessionHost
{
    string ServerVersion { get; }
    byte[] HardwareAddress { get; }
    int LatencyFrames { get; }
    TimeSpan SessionTimeout { get; }
    PortAllocator UdpPorts { get; }
    string? Password { get; }
    /// <summary>
    /// A false result means the host refused the session.
    /// </summary>
    bool TryClaimSession(AirPlaySession session);
    void ReleaseSession(AirPlaySession session, string reason);
    void OnSessionStarted(string senderName);
    void OnPcm(ReadOnlySpan<byte> pcm);
    void OnMetadata(AirPlayMetadata metadata);
    void OnArtwork(byte[] bytes, string mime);
    void OnVolume(float db);
}
