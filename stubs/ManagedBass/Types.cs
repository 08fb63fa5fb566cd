// Stand-in for the BASS audio library as wrapped by ManagedBass: the enums, structs and delegates of
// the ManagedBass namespace that OBMENIA calls (names and values follow ManagedBass).
namespace ManagedBass;

/// <summary>
/// Each enum here declares only the members this program uses, while ManagedBass declares many
/// more. Any other value can still be cast to the enum type, but it has no name.
/// </summary>
[Flags]
public enum BassFlags : uint
{
    Default = 0, Float = 0x100, AutoFree = 0x40000, Decode = 0x200000, Unicode = 0x80000000,
    MixerChanBuffer = 0x2000, MixerChanMatrix = 0x10000, MixerNonStop = 0x20000, MixerChanPause = 0x20000,
    MixerChanDownMix = 0x400000, MixerChanNoRampin = 0x800000,
    SpeakerLeft = 0x10000000, SpeakerRight = 0x20000000,
}

public enum Errors
{
    Unknown = -1, OK = 0, Memory = 1, FileOpen = 2, Driver = 3, Handle = 5, SampleFormat = 6, Position = 7,
    Init = 8, Start = 9, Already = 14, Type = 19, Parameter = 20, Device = 23, NotPlaying = 24, NotFile = 27,
    NoInternet = 32, NotAvailable = 37, Decode = 38, Timeout = 40, FileFormat = 41, Ended = 45, Busy = 46,
    CastDenied = 2100,
}

public enum Configuration
{
    LogarithmicVolumeCurve = 7, NetTimeOut = 11, NetBufferLength = 12, NetPreBuffer = 15, NetAgent = 16,
    NetPlaylist = 21, DevNonStop = 50,
}

public enum ChannelAttribute { Volume = 2, VolumeDSP = 19, VolumeDSPPriority = 20 }

[Flags]
public enum SyncFlags
{
    Position = 0, End = 2, MetadataReceived = 4, OggChange = 12, Mixtime = 0x40000000,
    Onetime = unchecked((int)0x80000000),
}

public enum PositionFlags { Bytes = 0 }

public enum TagType { ID3 = 0, ID3v2 = 1, OGG = 2, HTTP = 3, ICY = 4, META = 5 }

public enum StreamProcedureType { Push = -1 }

public enum PlaybackState { Stopped = 0, Playing = 1, Stalled = 2, Paused = 3 }

[Flags]
public enum DeviceInitFlags { Default = 0, Latency = 0x100, DirectSound = 0x80000 }

public enum EffectType { PeakEQ = 0x10004, Compressor = 0x10011 }

public enum FXChannelFlags { All = -1, None = 0 }

public enum ChannelType
{
    Unknown = 0, Stream = 0x10000, OGG = 0x10002, MP3 = 0x10005, AIFF = 0x10006, WMA = 0x10300,
    Mixer = 0x10800, Split = 0x10801, FLAC = 0x10900, FLAC_OGG = 0x10901, AAC = 0x10b00, MP4 = 0x10b01,
    OPUS = 0x11200, Wave = 0x40000, WavePCM = 0x50001, WaveFloat = 0x50003,
}

public enum Resolution { Short = 0, Byte = 1, Float = 256 }

public delegate void SyncProcedure(int Handle, int Channel, int Data, IntPtr User);
public delegate int StreamProcedure(int Handle, IntPtr Buffer, int Length, IntPtr User);
public delegate void DownloadProcedure(IntPtr Buffer, int Length, IntPtr User);
public delegate void DSPProcedure(int Handle, int Channel, IntPtr Buffer, int Length, IntPtr User);

/// <summary>Parameters of an effect set with <see cref="Bass.FXSetParameters"/>.</summary>
public interface IEffectParameter
{
    EffectType FXType { get; }
}

/// <summary>Thrown by the members that return a value instead of a success flag; carries the error code.</summary>
public class BassException : Exception
{
    public BassException() : this(Bass.LastError) { }
    public BassException(Errors errorCode) : base($"BASS error: {errorCode}") => ErrorCode = errorCode;
    public Errors ErrorCode { get; }
}

public struct DeviceInfo
{
    public string Name { get; internal set; }
    public string? Driver { get; internal set; }
    public bool IsDefault { get; internal set; }
    public bool IsEnabled { get; internal set; }
    public bool IsInitialized { get; internal set; }
    public bool IsLoopback { get; internal set; }
}

public struct BassInfo
{
    public int SpeakerCount { get; internal set; }
    public int SampleRate { get; internal set; }
    public int MinBufferLength { get; internal set; }
    public int Latency { get; internal set; }
    public int DSVersion { get; internal set; }
    public bool EAXEnabled { get; internal set; }
    public bool IsCertified { get; internal set; }
    public bool SupportsDirectSound { get; internal set; }
}

public struct ChannelInfo
{
    public int Frequency { get; internal set; }
    public int Channels { get; internal set; }
    public BassFlags Flags { get; internal set; }
    public ChannelType ChannelType { get; internal set; }
    public int OriginalResolution { get; internal set; }
    public string? FileName { get; internal set; }
    public bool IsDecodingChannel => (Flags & BassFlags.Decode) != 0;
    public Resolution Resolution => (Flags & BassFlags.Float) != 0 ? Resolution.Float : Resolution.Short;
}
