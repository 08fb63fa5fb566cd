/*
 * Carries one integer total as an immutable, sealed response record.
 */
namespace OBMENIA.Api.Contracts;
public sealed record LibraryCountResponse
{
    /// <summary>
    /// Settable only during initialization; it stays zero if not assigned.
    /// </summary>
    public int TotalCount { get; init; }
}
