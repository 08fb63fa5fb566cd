using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Jingle storage and playback. Playback targets either zones or players, chosen per call by
/// JingleTargetType.
/// </summary>
public interface IJingleManager
{
    // CRUD Operations
    Task<IReadOnlyList<Jingle>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null for an unknown id rather than throwing.
    /// </summary>
    Task<Jingle?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Jingle> CreateAsync(Jingle jingle, CancellationToken cancellationToken = default);
    /// <summary>
    /// Delete takes only the id; stopping any running instance is a separate StopAsync call.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the optional access check consulted before a jingle's non-streamable audio-file
    /// decode — the CLI Host wires it to the Playback license, like the other managers.
    /// A driver-less site has no Playback, so this check alone keeps an unlicensed
    /// decode behind an offline-zone jingle from reaching the resample/decode path.
    /// </summary>
    void SetPlaybackLicenseCheck(Func<bool> isLicensed);

    // Playback Operations
    /// <summary>
    /// Plays a jingle to the specified targets.
    /// </summary>
    /// <param name="jingleId">The ID of the jingle to play.</param>
    /// <param name="targetType">Whether targeting zones or players.</param>
    /// <param name="targetIds">The IDs of zones or players to play to.</param>
    Task PlayAsync(Guid jingleId, JingleTargetType targetType, IEnumerable<Guid> targetIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops a specific jingle (all its instances).
    /// </summary>
    /// <param name="jingleId">The ID of the jingle to stop.</param>
    Task StopAsync(Guid jingleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the set of zone IDs that currently have jingles playing.
    /// </summary>
    IReadOnlySet<Guid> GetActiveJingleZones();

    /// <summary>
    /// Gets the set of player IDs that currently have jingles playing.
    /// </summary>
    IReadOnlySet<Guid> GetActiveJinglePlayers();
}
