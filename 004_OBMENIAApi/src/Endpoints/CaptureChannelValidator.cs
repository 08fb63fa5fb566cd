using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// Pure validation logic for capture channel selection. Validates that the
/// requested channel index and isStereoInput flag are compatible with the
/// given device's capabilities.
/// </summary>
public static class CaptureChannelValidator
{
    /// <summary>
    /// Validates capture channel configuration against a device.
    /// Returns an error message string if invalid, or null if the configuration
    /// is acceptable. Pure function — no side effects.
    /// </summary>
    public static string? Validate(InputDevice device, int channelIndex, bool isStereoInput)
    {
        // -1 means all channels. When ChannelCount is 0, every index fails, including -1.
        if (channelIndex < -1 || channelIndex >= device.ChannelCount)
            return $"channelIndex {channelIndex} is out of range for device with {device.ChannelCount} channel(s)";
        // Only WASAPI devices may take all channels; ASIO needs one index.
        if (channelIndex == -1 && device.DeviceType == DeviceType.Asio)
            return "ASIO inputs require a specific channel; 'all channels' is only supported for WASAPI devices.";
        if (isStereoInput)
        {
            if (device.DeviceType != DeviceType.Asio)
                return "isStereoInput is only supported for ASIO input devices.";
            if (channelIndex < 0)
                return "isStereoInput requires a specific first channel (even index).";
            if (channelIndex % 2 != 0)
                return $"Stereo pairs are even-aligned (channels 1-2, 3-4, …); channelIndex {channelIndex} must be even.";
            // The pair is channelIndex and channelIndex+1, reported 1-based. Index 2 on a
            // 3-channel device fails as pair 3-4.
            if (channelIndex + 1 >= device.ChannelCount)
                return $"Stereo pair {channelIndex + 1}-{channelIndex + 2} does not fit a device with {device.ChannelCount} channel(s).";
        }
        return null;
    }
}
