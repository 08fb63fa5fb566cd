/*
 * Columns a library listing can be sorted by; Default is the zero value.
 */
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

public enum LibrarySortColumn
{
    Default, Title, Artist, Album, Genre, Year, Duration, Codec, TrackNumber, Folder
}
