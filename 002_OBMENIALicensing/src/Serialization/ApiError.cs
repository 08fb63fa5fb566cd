namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Error node of <see cref="ApiResponse{T}"/>: a code such as <c>INVALID_KEY</c> or <c>LICENSE_INVALID</c>
/// and a message for the user (snake_case: <c>code</c>, <c>message</c>).
/// </summary>
public sealed class ApiError
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}
