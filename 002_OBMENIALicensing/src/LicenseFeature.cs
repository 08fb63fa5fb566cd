namespace OBMENIA.Licensing;

/// <summary>
/// Feature flags that gate application capabilities per license.
/// Each flag maps to a bit in the JWT <c>features</c> bitfield.
/// </summary>
[Flags]
public enum LicenseFeature
{
    /// <summary>No features.</summary>
    None = 0,

    /// <summary>Model Context Protocol server.</summary>
    Mcp = 1 << 0,   // 1

    /// <summary>Process loopback audio capture.</summary>
    ProcessLoopback = 1 << 1,   // 2

    /// <summary>Cloud text-to-speech (Microsoft Azure / ElevenLabs).</summary>
    TtsCloud = 1 << 2,   // 4

    /// <summary>Streaming speech recognition.</summary>
    Streaming = 1 << 3,   // 8

    /// <summary>System-wide device loopback audio capture.</summary>
    DeviceLoopback = 1 << 4,   // 16

    /// <summary>AirPlay multi-player mode.</summary>
    AirPlay = 1 << 5,   // 32

    /// <summary>Sound Machine integration.</summary>
    SoundMachine = 1 << 6,   // 64

    /// <summary>Ukraine Alarm playback mode.</summary>
    UkraineAlarm = 1 << 7,   // 128
}
