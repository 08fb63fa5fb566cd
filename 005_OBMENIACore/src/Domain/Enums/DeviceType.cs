namespace OBMENIA.Core.Domain.Enums;

// WASAPI is the documented short name for Windows Audio Session API,
// so it deliberately does not follow the project's general PascalCase enum naming.
public enum DeviceType
{
    /// <summary>
    /// Windows audio output backends a device can be opened through.
    /// </summary>
    DirectSound,
    WASAPI,
    ASIO
}
