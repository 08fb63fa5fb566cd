using Microsoft.Extensions.Logging;
using OBMENIA.AirPlay.Mdns;
using OBMENIA.AirPlay.Net;

namespace OBMENIA.AirPlay;

/// <summary>
/// Creates <see cref="IAirPlayReceiver"/> instances (one per AirPlay endpoint) sharing
/// process-wide port-range allocators, so ports are never handed out twice.
/// </summary>
public sealed class AirPlayReceiverFactory : IAirPlayReceiverFactory
{
    /// <summary>
    /// Shared by every receiver this factory creates.
    /// </summary>
    private readonly PortAllocator _rtsp;
    private readonly PortAllocator _udp;
    private readonly ILoggerFactory _loggers;
    private readonly TimeProvider _time;

    public AirPlayReceiverFactory(
        int rtspPortStart, int rtspPortCount,
        int udpPortStart, int udpPortCount,
        ILoggerFactory loggerFactory,
        TimeProvider? time = null)
    {
        // One allocator per range for the whole factory, so endpoints never receive the same port
        // twice.
        _rtsp = new PortAllocator(rtspPortStart, rtspPortCount);
        _udp = new PortAllocator(udpPortStart, udpPortCount);
        _loggers = loggerFactory;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// The advertiser is built per attempt through a delegate, so each retry registers on a fresh
    /// "_raop._tcp" advertiser.
    /// </summary>
    public IAirPlayReceiver Create() => new AirPlayReceiver(
        () => CreateAdvertiser(_loggers.CreateLogger<MdnsAdvertiser>(), "_raop._tcp"),
        _rtsp,
        _udp,
        _time,
        _loggers.CreateLogger<AirPlayReceiver>());

    /// <summary>
    /// dnsapi.dll exists only on Windows; elsewhere the stand-in records the registration and
    /// sends nothing (stubs/Mdns).
    /// </summary>
    public static IMdnsAdvertiser CreateAdvertiser(ILogger logger, string serviceType) =>
        OperatingSystem.IsWindows()
            ? new MdnsAdvertiser(logger, serviceType)
            : new RecordingMdnsAdvertiser(logger, serviceType);
}
