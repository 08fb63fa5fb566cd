/*
 * Declares BASS interop pieces. These are plain sequential structs for channel, WASAPI device,
 * device and ASIO device info; callback delegate types for encoder, WASAPI and ASIO notifications;
 * and direct P/Invoke entry points that start Opus and MP3 encoders. The name and driver fields
 * are nint pointers to native strings, not managed strings.
 */
using System.Runtime.InteropServices;
using ASIO = ManagedBass.Asio;
using Fx = ManagedBass.Fx;
using Mix = ManagedBass.Mix;
using Wasapi = ManagedBass.Wasapi;

namespace OBMENIA.Audio.Interop;

internal struct BassChannelInfo
{
    public int Frequency;
    public int Channels;
    public uint Flags;
    public uint ChannelType;
    public int OriginalResolution;
    public int Plugin;
    public int Sample;
    public nint FileName;
}

internal struct BassWasapiDeviceInfo
{
    public nint Name;
    public nint Id;
    public uint Type;
    public uint Flags;
    public float MinPeriod;
    public float DefaultPeriod;
    public int MixFreq;
    public int MixChans;
}

internal struct BassDeviceInfo
{
    public nint Name;
    public nint Driver;
    public uint Flags;
}

internal struct BassAsioDeviceInfo
{
    public nint Name;
    public nint Driver;
}

public delegate void EncodeNotifyProc(int handle, uint status, nint user);
/// <summary>
/// The connect flag is marshalled as a 4-byte Win32 BOOL.
/// </summary>
public delegate bool EncodeClientProc(int handle, [MarshalAs(UnmanagedType.Bool)] bool connect, nint client, nint headers, nint user);
public delegate void WasapiNotifyProc(int notify, int device, nint user);
public delegate void AsioNotifyProc(int notify, nint user);

internal static partial class BassEncOpusAot
{
    /// <summary>
    /// ExactSpelling binds to this exact export name. options is a raw byte pointer, and proc and
    /// user are passed as native pointers.
    /// </summary>
    [DllImport("bassenc_opus", EntryPoint = "BASS_Encode_OPUS_Start", ExactSpelling = true)]
    internal static extern unsafe int EncodeOpusStart(int handle, byte* options, uint flags, nint proc, nint user);
}

internal static partial class BassEncMp3Aot
{
    [DllImport("bassenc_mp3", EntryPoint = "BASS_Encode_MP3_Start", ExactSpelling = true)]
    internal static extern unsafe int EncodeMp3Start(int handle, byte* options, uint flags, nint proc, nint user);
}
