using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Standard response envelope used by all OBMENIA API endpoints.
/// </summary>
/// <typeparam name="T">The type of the data payload.</typeparam>
public class ApiResponse<T>
{
    /// <summary>
    /// Indicates whether the operation was successful.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// The data payload containing the response details.
    /// </summary>
    [JsonPropertyName("data")]
    public T Data { get; set; } = default!;

    /// <summary>
    /// Error details if the operation failed.
    /// </summary>
    [JsonPropertyName("error")]
    public ApiError? Error { get; set; }
}
