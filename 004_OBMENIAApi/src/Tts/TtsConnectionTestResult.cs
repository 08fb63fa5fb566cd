namespace OBMENIA.Api.Tts;

/// <summary>
/// Result of a connection test. Returned by every ITtsProvider so each one
/// can give provider-specific failure reasons (auth, quota, TLS, etc.) rather
/// than a generic "couldn't connect".
/// </summary>
internal readonly record struct TtsConnectionTestResult(bool Success, string? Message) {
    /// <summary>
    /// Success carries no message; only Fail supplies text for display.
    /// </summary>
    public static TtsConnectionTestResult Ok() => new(true, null);
    public static TtsConnectionTestResult Fail(string message) => new(false, message);
}
