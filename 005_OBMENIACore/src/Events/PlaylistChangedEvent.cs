/*
 * Domain event carrying a changed playlist's id and a string for the kind of change.
 */
namespace OBMENIA.Core.Events;

public sealed record PlaylistChangedEvent(
    DateTimeOffset OccurredAt,
    Guid PlaylistId,
    string ChangeKind) : DomainEvent(OccurredAt);
