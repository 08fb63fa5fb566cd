using System.Net.Sockets;

namespace OBMENIA.AirPlay;

/// <summary>
/// Configuration for one AirPlay receiver endpoint.
/// </summary>
public sealed record AirPlayEndpointOptions
{
    /// <summary>
    /// Stable identity of the endpoint: the hardware address and the Bonjour instance name are both
    /// derived from it, so keeping it fixed keeps the receiver recognisable across restarts.
    /// </summary>
    public required Guid EndpointId { get; init; }
    /// <summary>Name shown to the sender (combined with the stable id into the Bonjour name).</summary>
    public required string Name { get; init; }

    /// <summary>RTSP (control-channel) TCP port range.</summary>
    public int RtspPortStart { get; init; } = 5100;
    /// <summary>
    /// Size of the RTSP range; one port is taken per advertising receiver, so this caps how many
    /// endpoints can advertise at once.
    /// </summary>
    public int RtspPortCount { get; init; } = 16;
    /// <summary>UDP port range for the audio-data / control / timing datagram channels.</summary>
    public int UdpPortStart { get; init; } = 6100;
    public int UdpPortCount { get; init; } = 96;

    /// <summary>Advertised device model.</summary>
    public string Model { get; init; } = "OBMENIA";
    /// <summary>
    /// Advertised in the TXT record and returned as the receiver's server version.
    /// </summary>
    public string Version { get; init; } = "105.1";

    /// <summary>
    /// Idle timeout — how long without activity before the session is treated as dead and the
    /// receiver becomes available again.
    /// </summary>
    public TimeSpan SessionTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Playout latency in frames (default 88200 = 2 s at 44.1 kHz).
    /// </summary>
    public int LatencyFrames { get; init; } = 88_200;

    /// <summary>
    /// Optional RAOP password. Empty or null means no password is required.
    /// </summary>
    public string? Password { get; init; }
}
