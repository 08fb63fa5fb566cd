/*
 * Init-only request carrying a folder path, a mode that defaults to albums, and an optional name.
 */
namespace OBMENIA.Api.Contracts;

public sealed record BulkFromFolderRequest
{
    public string Path { get; init; } = string.Empty;
    public string Mode { get; init; } = "albums";
    public string? Name { get; init; }
}
