using System.Collections.Concurrent;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Remembers, per player, the index of a backup connection. TryTake consumes
/// the entry; Forget drops it.
/// </summary>
internal sealed class FailoverResumeTracker
{
    private readonly ConcurrentDictionary<Guid, int> _indexes = new();

    /// <summary>
    /// A later Remember for the same player overwrites the earlier index.
    /// </summary>
    public void Remember(Guid playerId, int backupIndex) =>
        _indexes[playerId] = backupIndex;

    /// <summary>
    /// Take removes the entry atomically, so two concurrent callers can't both receive the same
    /// index.
    /// </summary>
    public bool TryTake(Guid playerId, out int backupIndex) =>
        _indexes.TryRemove(playerId, out backupIndex);

    public void Forget(Guid playerId) => _indexes.TryRemove(playerId, out _);
}
