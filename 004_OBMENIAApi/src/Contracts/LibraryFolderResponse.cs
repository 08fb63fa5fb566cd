/*
 * Immutable, init-only record that carries a library folder's identity, path, scan and watch
 * settings to API clients.
 */
using System.ComponentModel.DataAnnotations;

namespace OBMENIA.Api.Contracts;

/// <summary>Library folder response.</summary>
public sealed record LibraryFolderResponse
{
    public Guid Id { get; init; }
    public string Path { get; init; } = string.Empty;
    public bool Recursive { get; init; }
    public bool WatchEnabled { get; init; }
    /// <summary>
    /// Nullable, so a folder can be returned without any last-scan time.
    /// </summary>
    public DateTime? LastScanned { get; init; }
}
