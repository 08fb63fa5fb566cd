/*
 * Contract for holding the zone definitions: async reads and whole-list replacement, single
 * upserts and removals by id, a synchronous load from a workspace's list, and a parameterless
 * change event.
 */
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

public interface IZoneDefinitionStore
{
    Task<IReadOnlyList<ZoneDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SaveAllAsync(IReadOnlyList<ZoneDefinition> definitions, CancellationToken cancellationToken = default);
    Task UpsertAsync(ZoneDefinition definition, CancellationToken cancellationToken = default);
    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);

    void LoadFromWorkspace(IReadOnlyList<ZoneDefinition> definitions);
    event Action? Changed;
}
