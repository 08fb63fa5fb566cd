using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Owns the live zones and applies each zone's audio settings (volume, mute, EQ, compressor) to it.
/// </summary>
public interface IZoneManager
{
    /// <summary>Zones above this count cannot be created.</summary>
    void SetZoneLimit(Func<int> maxZones);
    /// <summary>
    /// The value the delegate passed to SetZoneLimit returns, so the limit can change while
    /// running.
    /// </summary>
    int MaxZones { get; }

    /// <summary>The runtime instances — what actually exists and plays right now.</summary>
    Task<IReadOnlyList<Zone>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<Zone?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>The definitions the live zones are built from.</summary>
    Task<IReadOnlyList<ZoneDefinition>> GetDefinitionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Each definition yields one live zone.
    /// </summary>
    Task<Zone> CreateAsync(ZoneDefinition definition, CancellationToken cancellationToken = default);
    /// <summary>Creates them all or none — if any creation fails, already-created zones are disposed and the failure rethrows.</summary>
    Task<IReadOnlyList<Zone>> CreateManyAsync(IReadOnlyList<ZoneDefinition> definitions, CancellationToken cancellationToken = default);
    /// <summary>
    /// Rebuilds or adjusts the live zone that matches the definition's id.
    /// </summary>
    Task UpdateAsync(ZoneDefinition definition, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteManyAsync(IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default);

    Task SetVolumeAsync(Guid id, Level volume, CancellationToken cancellationToken = default);
    Task SetMuteAsync(Guid id, bool isMuted, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pushes the stored volume, mute, EQ, compressor and routing to one zone again, for example
    /// after its output is reopened.
    /// </summary>
    Task ReapplyZoneAudioAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>Reapplies volume/mute/EQ/compressor/routing to every zone.</summary>
    Task ReapplyAllZoneAudioAsync(CancellationToken cancellationToken = default);
    Task SetEqualizerAsync(Guid id, EqualizerSettings eq, CancellationToken cancellationToken = default);
    Task SetCompressorAsync(Guid id, CompressorSettings compressor, CancellationToken cancellationToken = default);
    Task SetNameAsync(Guid id, string name, CancellationToken cancellationToken = default);
    Task SetFavoriteAsync(Guid id, bool isFavorite, CancellationToken cancellationToken = default);
    /// <summary>
    /// The zone's current output level: RMS and peak.
    /// </summary>
    Task<(float Rms, float Peak)> GetLevelsAsync(Guid id, CancellationToken cancellationToken = default);
}
