namespace OBMENIA.Core.Domain.Enums;

// Device ids are built from these member names, so renaming one changes every device id.
public enum DeviceType
{
    /// <summary>
    /// Windows audio output backends a device can be opened through.
    /// </summary>
    DirectSound,
    Wasapi,
    Asio
}
