/*
 * Holds a genre as an immutable pair of string id and name, compared by value.
 */
namespace OBMENIA.SoundMachine.Catalog;

public sealed record SmGenre(string Id, string Name);
