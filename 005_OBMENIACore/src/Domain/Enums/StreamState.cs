namespace OBMENIA.Core.Domain.Enums;

/// <summary>Built-in stream connectivity state: OFFLINE/ON AIR/RECONNECTING/ERROR.</summary>
public enum StreamState
{
    /// <summary>
    /// The built-in stream's connection state as shown to operators.
    /// </summary>
    Offline,
    OnAir,
    Reconnecting,
    Error
}

/// <summary>Encoder codec for a stream zone's output.</summary>
public enum StreamCodec
{
    Mp3,
    Opus
}
