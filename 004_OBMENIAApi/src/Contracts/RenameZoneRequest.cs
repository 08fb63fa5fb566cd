/*
 * Carries a zone name that defaults to an empty string when not set.
 */
namespace OBMENIA.Api.Contracts;

public sealed record RenameZoneRequest
{
    public string Name { get; init; } = string.Empty;
}
