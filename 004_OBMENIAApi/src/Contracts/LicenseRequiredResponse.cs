namespace OBMENIA.Api.Contracts;

/// <summary>
/// Returned when the client tries to consume the OBMENIA API
/// but isn't covered by a valid license.
///
/// Includes enough context for the client to decide what to do: open the
/// purchase page, prompt the user to enter a key, or just show an error.
/// </summary>
public sealed class LicenseRequiredResponse
{
    /// <summary>Discriminator constant the client can switch on.</summary>
    public string Error { get; set; } = "license_required";

    /// <summary>
    /// Current license status, serialized as string.
    /// </summary>
    public string Status { get; set; } = "none";

    /// <summary>
    /// Human-readable explanation, suitable for surfacing directly in a
    /// user-facing message area.
    /// </summary>
    public string Message { get; set; }
        = "A valid license is required to use this API.";
}
