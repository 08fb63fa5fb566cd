/*
 * Request body for adding a library folder; recursion defaults on, watching off.
 */
namespace OBMENIA.Api.Contracts;

public sealed record AddLibraryFolderRequest
{
    public string Path { get; init; } = string.Empty;
    public bool Recursive { get; init; } = true;
    public bool WatchEnabled { get; init; }
}
