namespace OBMENIA.Api.Contracts;

/// <summary>
/// Request to attach a manual process name to an existing player.
/// </summary>
public sealed record AttachProcessRequest
{
    /// <summary>
    /// Gets the process name to attach.
    /// </summary>
    public required string ProcessName { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether attachment should include the process tree.
    /// </summary>
    public bool IncludeProcessTree { get; init; } = true;

    /// <summary>
    /// Gets an optional process id hint for diagnostics.
    /// </summary>
    public int? ProcessPidHint { get; init; }
}
