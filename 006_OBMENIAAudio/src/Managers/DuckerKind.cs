namespace OBMENIA.Audio.Managers;

public enum DuckerKind
{
    /// <summary>
    /// Jingle transition.
    /// </summary>
    Jingle,

    /// <summary>
    /// Microphone transition.
    /// </summary>
    Microphone
}
