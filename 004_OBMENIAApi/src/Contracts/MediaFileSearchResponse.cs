/*
 * Search result holding matched media file responses and a total count.
 */
using System;

namespace OBMENIA.Api.Contracts;

public sealed record MediaFileSearchResponse
{
    /// <summary>
    /// Defaults to an empty array, so it is not null unless set.
    /// </summary>
    public MediaFileResponse[] Items { get; init; } = Array.Empty<MediaFileResponse>();
    public int TotalCount { get; init; }
}
