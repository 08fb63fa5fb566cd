/*
 * Pairs a reason string with a folder response; neither property defaults to null.
 */
namespace OBMENIA.Api.Contracts;

public sealed record LibraryFolderConflictResponse
{
    public string Reason { get; init; } = string.Empty;
    public LibraryFolderResponse Folder { get; init; } = new();
}
