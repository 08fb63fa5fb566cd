/*
 * Holds zone definitions in an in-memory list guarded by a single lock. Reads return a copied
 * snapshot, while writes replace the whole list, upsert by Id or remove by Id, then raise Changed
 * once the lock is released. LoadFromWorkspace replaces the list like SaveAllAsync but raises no
 * Changed event and only logs the count.
 */
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Audio.Managers;

public sealed class ZoneDefinitionStore(ILogger<ZoneDefinitionStore> logger) : IZoneDefinitionStore
{
    
    private readonly Lock _lock = new();
    private readonly List<ZoneDefinition> _definitions = [];

    public event Action? Changed;

    public Task<IReadOnlyList<ZoneDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The copy is made under the lock so callers can enumerate it while later writes modify
        // the list.
        lock (_lock)
            return Task.FromResult<IReadOnlyList<ZoneDefinition>>([.. _definitions]);
    }

    public Task SaveAllAsync(IReadOnlyList<ZoneDefinition> definitions, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _definitions.Clear();
            _definitions.AddRange(definitions);
        }
        // Raised after leaving the lock, so handlers do not run while other threads wait on it.
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public Task UpsertAsync(ZoneDefinition definition, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Every entry with this Id is removed before adding, so an existing zone is replaced
            // and moves to the end of the list.
            _definitions.RemoveAll(d => d.Id == definition.Id);
            _definitions.Add(definition);
        }
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        lock (_lock)
            _definitions.RemoveAll(d => d.Id == id);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces all zones with the provided definitions.
    /// </summary>
    public void LoadFromWorkspace(IReadOnlyList<ZoneDefinition> definitions)
    {
        lock (_lock)
        {
            _definitions.Clear();
            _definitions.AddRange(definitions);
        }
        logger.LogDebug("Loaded {Count} zone definitions from workspace", definitions.Count);
    }
}
