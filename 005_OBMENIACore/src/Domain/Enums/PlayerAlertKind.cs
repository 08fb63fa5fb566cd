namespace OBMENIA.Core.Domain.Enums;

/// <summary>
/// Player health events shown to operators.
/// </summary>
public enum PlayerAlertKind
{
    /// <summary>Tracks are failing to load; the player reports why with a human-readable line, not a stack trace.</summary>
    DownloadsFailing,
    /// <summary>A track loaded after a previous load failure — downloads are back.</summary>
    DownloadsRecovered,
    /// <summary>The player's output transport stopped consuming audio unexpectedly and was torn down and
    /// reopened automatically. Distinguished from <see cref="DownloadsFailing"/>: no track load failed.</summary>
    RestartedAfterUnexpectedStop,
}
