using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Utilities;

/// <summary>
/// The capture selection a new Input or Loopback player gets from its create request. A missing
/// channel means all channels (-1); a Loopback player never captures a stereo pair.
/// </summary>
public readonly record struct EffectiveInputSelection(Guid? InputDeviceId, int ChannelIndex, bool IsStereoInput)
{
    public static EffectiveInputSelection ForLoopback(Guid? inputDeviceId, int? channelIndex) =>
        new(inputDeviceId, channelIndex ?? -1, false);

    public static EffectiveInputSelection ForInput(Guid? inputDeviceId, int? channelIndex, bool isStereoInput) =>
        new(inputDeviceId, channelIndex ?? -1, isStereoInput);
}

/// <summary>How a process-capture target names its process.</summary>
public enum ProcessTargetKind
{
    Pid,
    ExeName,
    WindowTitle
}

/// <summary>
/// A process-capture target as typed by the user: a PID ("1234"), an executable name ("spotify.exe")
/// or otherwise a window title.
/// </summary>
public static class ProcessTarget
{
    public static (ProcessTargetKind Kind, int? Pid) Parse(string target)
    {
        var text = target.Trim();
        if (int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pid) && pid > 0)
            return (ProcessTargetKind.Pid, pid);
        return text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? (ProcessTargetKind.ExeName, null)
            : (ProcessTargetKind.WindowTitle, null);
    }
}

/// <summary>
/// The capture channel a player stores: null for all channels. Only an Input player with a specific
/// channel keeps the stereo-pair flag.
/// </summary>
public readonly record struct CaptureChannelSettings(int? ChannelIndex, bool IsStereoInput)
{
    public static CaptureChannelSettings Normalize(SourceType type, int? channelIndex, bool isStereoInput)
    {
        int? channel = channelIndex is >= 0 ? channelIndex : null;
        return new(channel, type == SourceType.Input && channel is not null && isStereoInput);
    }
}
