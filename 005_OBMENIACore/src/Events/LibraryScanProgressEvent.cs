/*
 * Domain event carrying a library scan's phase, scanned, imported and removed counts, and a
 * nullable current file.
 */
namespace OBMENIA.Core.Events;

public sealed record LibraryScanProgressEvent(
    DateTimeOffset OccurredAt,
    string Phase,
    int Scanned,
    int Imported,
    int Removed,
    string? CurrentFile) : DomainEvent(OccurredAt);
