// Stand-in for the BASSASIO add-on of the BASS audio library (ManagedBass.Asio): answers as BASSASIO does
// on a machine with no ASIO driver installed: no devices, so every device call fails.
namespace ManagedBass.Asio;

[Flags]
public enum AsioInitFlags { None = 0, Thread = 0x1 }

[Flags]
public enum AsioChannelResetFlags { Enable = 1, Join = 2, Pause = 4 }

public enum AsioChannelActive { Disabled = 0, Enabled = 1, Paused = 3 }

public enum AsioNotify { Rate = 1, Reset = 2 }

public delegate void AsioNotifyProcedure(AsioNotify Notify, IntPtr User);

public struct AsioDeviceInfo
{
    public string Name { get; internal set; }
    public string Driver { get; internal set; }
}

public struct AsioInfo
{
    public int Inputs { get; internal set; }
    public int Outputs { get; internal set; }
    public int MinBufferLength { get; internal set; }
    public int MaxBufferLength { get; internal set; }
    public int PreferredBufferLength { get; internal set; }
    public int BufferLengthGranularity { get; internal set; }
}

public struct AsioChannelInfo
{
    public string Name { get; internal set; }
}

public static class BassAsio
{
    [ThreadStatic] static Errors _error;

    static T Fail<T>(Errors e, T value) { _error = e; return value; }

    public static Errors LastError => _error;

    /// <summary>
    /// Always 0 here, whatever ASIO drivers the machine has, where BASSASIO counts the installed
    /// drivers.
    /// </summary>
    public static int DeviceCount => 0;

    public static bool GetDeviceInfo(int Device, out AsioDeviceInfo Info)
    {
        Info = default;
        return Fail(Errors.Device, false);
    }

    public static AsioDeviceInfo GetDeviceInfo(int Device)
    {
        if (!GetDeviceInfo(Device, out var info)) throw new BassException(_error);
        return info;
    }

    public static int CurrentDevice
    {
        get => Fail(Errors.Init, -1);
        set => throw new BassException(Fail(Errors.Device, Errors.Device));
    }

    /// <summary>
    /// Every device index fails with a device error, where BASSASIO would open an installed driver.
    /// </summary>
    public static bool Init(int Device, AsioInitFlags Flags = AsioInitFlags.None) => Fail(Errors.Device, false);
    public static bool Free() => Fail(Errors.Init, false);
    public static bool Start(int BufferLength = 0, int Threads = 0) => Fail(Errors.Init, false);
    public static bool Stop() => Fail(Errors.Init, false);
    public static bool IsStarted => Fail(Errors.Init, false);
    public static double Rate => Fail(Errors.Init, -1.0);
    public static double CPUUsage => Fail(Errors.Init, 0.0);
    public static bool Lock(bool Lock) => Fail(Errors.Init, false);
    public static bool SetNotify(AsioNotifyProcedure? Procedure, IntPtr User = default) => Fail(Errors.Init, false);

    public static bool GetInfo(out AsioInfo Info)
    {
        Info = default;
        return Fail(Errors.Init, false);
    }

    public static bool ChannelEnableBass(bool Input, int Channel, int Handle, bool Join = false) => Fail(Errors.Init, false);

    public static AsioChannelInfo ChannelGetInfo(bool Input, int Channel) => throw new BassException(Fail(Errors.Init, Errors.Init));

    public static double ChannelGetVolume(bool Input, int Channel) => Fail(Errors.Init, -1.0);
    public static bool ChannelSetVolume(bool Input, int Channel, double Volume) => Fail(Errors.Init, false);
    public static AsioChannelActive ChannelIsActive(bool Input, int Channel) => Fail(Errors.Init, AsioChannelActive.Disabled);
    public static bool ChannelPause(bool Input, int Channel) => Fail(Errors.Init, false);
    public static bool ChannelReset(bool Input, int Channel, AsioChannelResetFlags Flags) => Fail(Errors.Init, false);
}
