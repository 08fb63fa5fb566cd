namespace OBMENIA.Api.Contracts;

/// <summary>
/// Response for process attachment requests.
/// </summary>
public sealed record AttachProcessResponse
{
    /// <summary>
    /// Gets the attached player id.
    /// </summary>
    public required Guid PlayerId { get; init; }

    /// <summary>
    /// Gets the attached process name.
    /// </summary>
    public required string ProcessName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the resulting attachment lifecycle state.
    /// </summary>
    public required string AttachmentState { get; init; } = "Idle";
}
