using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using ManagedBass;
using ManagedBass.Asio;
using ManagedBass.Enc;
using ManagedBass.Loud;
using ManagedBass.Mix;
using ManagedBass.Wasapi;

namespace OBMENIA.Audio.Interop;

/// <summary>
/// The BASS calls the project makes in their raw form (numeric attributes, native-string device
/// info, its own callback types), carried out through the ManagedBass API.
/// </summary>
internal static class BassAot
{
    // BASS_DEVICE_* flags of the device info structs.
    private const uint DeviceEnabled = 1, DeviceDefault = 2, DeviceInit = 4, DeviceLoopback = 8, DeviceInput = 16;

    // The adapters handed to ManagedBass stay reachable while BASS may call them.
    private static WasapiNotifyProcedure? s_wasapiNotify;
    private static readonly ConcurrentDictionary<int, AsioNotifyProcedure> s_asioNotify = new();

    public static bool GetDeviceInfo(int device, out BassDeviceInfo info)
    {
        info = default;
        if (!Bass.GetDeviceInfo(device, out var d)) return false;
        info.Name = DeviceNames.Native(d.Name);
        info.Driver = DeviceNames.Native(d.Driver);
        info.Flags = Flag(d.IsEnabled, DeviceEnabled) | Flag(d.IsDefault, DeviceDefault)
                     | Flag(d.IsInitialized, DeviceInit) | Flag(d.IsLoopback, DeviceLoopback);
        return true;
    }

    public static bool WasapiGetDeviceInfo(int device, out BassWasapiDeviceInfo info)
    {
        info = default;
        if (!BassWasapi.GetDeviceInfo(device, out var d)) return false;
        info.Name = DeviceNames.Native(d.Name);
        info.Flags = Flag(d.IsEnabled, DeviceEnabled) | Flag(d.IsDefault, DeviceDefault) | Flag(d.IsInitialized, DeviceInit)
                     | Flag(d.IsLoopback, DeviceLoopback) | Flag(d.IsInput, DeviceInput);
        info.MixFreq = d.MixFrequency;
        info.MixChans = d.MixChannels;
        return true;
    }

    public static bool AsioGetDeviceInfo(int device, out BassAsioDeviceInfo info)
    {
        info = default;
        if (!BassAsio.GetDeviceInfo(device, out var d)) return false;
        info.Name = DeviceNames.Native(d.Name);
        info.Driver = DeviceNames.Native(d.Driver);
        return true;
    }

    public static bool WasapiSetNotify(WasapiNotifyProc? proc, int user)
    {
        s_wasapiNotify = proc is null ? null : (notify, device, u) => proc((int)notify, device, u);
        return BassWasapi.SetNotify(s_wasapiNotify, user);
    }

    /// <summary>Registers on the current ASIO device; <paramref name="user"/> comes back with each notification.</summary>
    public static bool AsioSetNotify(AsioNotifyProc proc, int user)
    {
        var adapter = s_asioNotify[user] = (notify, u) => proc((int)notify, u);
        return BassAsio.SetNotify(adapter, user);
    }

    /// <summary>The flags (BASS_UNICODE) only tell BASS how the path is passed; the API takes a string.</summary>
    public static int PluginLoad(string path, uint flags) => Bass.PluginLoad(path);

    public static bool ChannelSetAttribute(int handle, uint attrib, float value)
        => Bass.ChannelSetAttribute(handle, (ChannelAttribute)attrib, value);

    public static bool ChannelSlideAttribute(int handle, uint attrib, float value, uint ms)
        => Bass.ChannelSlideAttribute(handle, (ChannelAttribute)attrib, value, (int)ms);

    public static int ErrorGetCode() => (int)Bass.LastError;

    private static uint Flag(bool set, uint flag) => set ? flag : 0;
}

internal static class BassMixAot
{
    /// <summary>The source's mixing matrix, [mixer channel, source channel].</summary>
    public static bool ChannelSetMatrix(int handle, float[,] matrix) => BassMix.ChannelSetMatrix(handle, matrix);
}

/// <summary>BASSloud: an EBU R128 meter on a channel. Flags and modes carry a duration in their high word.</summary>
internal static class BassLoudAot
{
    public static int Start(int channel, int flags, int priority) => BassLoud.Start(channel, (BassFlags)flags, priority);

    public static bool Stop(int meter) => BassLoud.Stop(meter);

    public static bool GetLevel(int meter, int mode, out float level)
    {
        level = 0f;
        return BassLoud.GetLevel(meter, (BassFlags)mode, ref level);
    }

    public static int WithDuration(int flags, int ms) => flags | ms << 16;
}

/// <summary>BASSenc: encoder server, notifications and cast, with the project's byte-string arguments.</summary>
internal static class BassEncAot
{
    private static readonly ConcurrentDictionary<int, EncodeClientProcedure> s_clientProcs = new();
    private static readonly ConcurrentDictionary<int, EncodeNotifyProcedure> s_notifyProcs = new();

    public static bool EncodeStop(int handle)
    {
        s_clientProcs.TryRemove(handle, out _);
        s_notifyProcs.TryRemove(handle, out _);
        return BassEnc.EncodeStop(handle);
    }

    /// <summary>Returns the port the server listens on, or 0.</summary>
    public static int ServerInit(int handle, string port, uint buffer, uint burst, uint flags, EncodeClientProc proc, nint user)
    {
        var adapter = s_clientProcs[handle] = (h, connect, client, headers, u) =>
        {
            var native = Marshal.StringToHGlobalAnsi(client);
            try { return proc(h, connect, native, headers, u); }
            finally { Marshal.FreeHGlobal(native); }
        };
        return BassEnc.ServerInit(handle, port, (int)buffer, (int)burst, (EncodeServer)flags, adapter, user);
    }

    /// <summary>The connected client count; <see cref="uint.MaxValue"/> when the query fails.</summary>
    public static uint ServerGetClients(int handle) => unchecked((uint)BassEnc.ServerGetClients(handle));

    public static bool SetNotify(int handle, EncodeNotifyProc proc, nint user)
    {
        var adapter = s_notifyProcs[handle] = (h, status, u) => proc(h, (uint)status, u);
        return BassEnc.EncodeSetNotify(handle, adapter, user);
    }

    public static bool CastInit(int handle, byte[] server, byte[]? password, byte[] content, byte[]? name,
        byte[]? url, byte[]? genre, byte[]? description, byte[]? headers, uint bitrate, int isPublic)
        => BassEnc.CastInit(handle, Text(server)!, Text(password), Text(content)!, Text(name), Text(url),
            Text(genre), Text(description), Text(headers), (int)bitrate, isPublic != 0);

    public static bool CastSetTitle(int handle, byte[] title, byte[]? url) => BassEnc.CastSetTitle(handle, title, url);

    /// <summary>A NUL-terminated ASCII byte string.</summary>
    public static byte[] EncodeAscii(string text) => Terminated(Encoding.ASCII.GetBytes(text));

    public static byte[]? EncodeAsciiOrNull(string? text) => string.IsNullOrEmpty(text) ? null : EncodeAscii(text);

    /// <summary>A NUL-terminated title: UTF-8 for Ogg (Icecast) streams, Latin-1 for MP3 (Shoutcast) metadata.</summary>
    public static byte[] EncodeTitle(string title, bool isOgg)
        => Terminated((isOgg ? Encoding.UTF8 : Encoding.Latin1).GetBytes(title));

    public static byte[]? EncodeTitleOrNull(string? title, bool isOgg) => string.IsNullOrEmpty(title) ? null : EncodeTitle(title, isOgg);

    private static byte[] Terminated(byte[] bytes) => [.. bytes, 0];

    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    private static string? Text(byte[]? bytes)
    {
        if (bytes is null) return null;
        var span = bytes.AsSpan();
        if (span.IndexOf((byte)0) is var end and >= 0) span = span[..end];
        try { return StrictUtf8.GetString(span); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(span); }
    }
}

internal static partial class BassEncOpusAot
{
    /// <summary>Starts an Opus encoder on a channel; <paramref name="options"/> as the opusenc command line.</summary>
    public static int Start(int handle, string options, int flags, nint proc, nint user)
        => BassEnc_Opus.Start(handle, options, (EncodeFlags)flags, null, user);
}

internal static partial class BassEncMp3Aot
{
    /// <summary>Starts an MP3 encoder on a channel; <paramref name="options"/> as the LAME command line.</summary>
    public static int Start(int handle, string options, int flags, nint proc, nint user)
        => BassEnc_Mp3.Start(handle, options, (EncodeFlags)flags, null, user);
}

/// <summary>Device names BASS hands out as native UTF-8 strings.</summary>
internal static class DeviceNames
{
    // One native copy per distinct name, kept for the process (the device set is small and fixed).
    private static readonly ConcurrentDictionary<string, nint> s_native = new();

    public static string Utf8(nint name) => name == 0 ? string.Empty : Marshal.PtrToStringUTF8(name) ?? string.Empty;

    public static nint Native(string? name) => name is null ? 0 : s_native.GetOrAdd(name, Marshal.StringToCoTaskMemUTF8);
}

/// <summary>The response headers an encoder server sends a connecting listener.</summary>
internal static class IcyHeaders
{
    // BASSenc hands the client callback a 1 KB header buffer to fill.
    private const int BufferSize = 1024;

    /// <summary>Writes the station name as the icy-name header (NUL-terminated) into the server's buffer.</summary>
    public static void Write(nint headers, string station)
    {
        if (headers == 0) return;
        var bytes = Encoding.UTF8.GetBytes($"icy-name: {station}\r\n");
        var length = Math.Min(bytes.Length, BufferSize - 1);
        Marshal.Copy(bytes, 0, headers, length);
        Marshal.WriteByte(headers, length, 0);
    }
}
