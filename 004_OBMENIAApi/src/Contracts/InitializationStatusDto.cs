namespace OBMENIA.Api.Contracts;

/// <summary>
///     Response DTO for initialization status check
/// </summary>
public sealed record InitializationStatusDto
{
    /// <summary>
    ///     Gets or sets a value indicating whether the application has been initialized.
    /// </summary>
    /// <value>True if the application has been initialized, false otherwise</value>
    public bool IsInitialized { get; init; }
}
