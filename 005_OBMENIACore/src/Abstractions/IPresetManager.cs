/*
 * Preset contract for two kinds of preset. EQ presets carry a name and an array of float bands.
 * Compressor presets carry a name plus threshold, ratio, attack, release and makeup gain as
 * floats. Each kind has list, lookup, create, update and delete operations.
 */
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Manager interface for Preset operations (CRUD for EQ and Compressor presets).
/// Centralizes preset business logic previously in PresetsController.
/// </summary>
public interface IPresetManager
{
    // EQ Presets
    Task<IReadOnlyList<EqPreset>> GetAllEqPresetsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable return allows a null result when no preset has the id.
    /// </summary>
    Task<EqPreset?> GetEqPresetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The signature fixes neither the band count nor a range for the values.
    /// </summary>
    Task<EqPreset> CreateEqPresetAsync(string name, float[] bands, CancellationToken cancellationToken = default);
    Task UpdateEqPresetAsync(Guid id, string name, float[] bands, CancellationToken cancellationToken = default);
    Task DeleteEqPresetAsync(Guid id, CancellationToken cancellationToken = default);

    // Compressor Presets
    Task<IReadOnlyList<CompressorPreset>> GetAllCompressorPresetsAsync(CancellationToken cancellationToken = default);
    Task<CompressorPreset?> GetCompressorPresetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<CompressorPreset> CreateCompressorPresetAsync(string name, float threshold, float ratio, float attackMs, float releaseMs, float makeupGain, CancellationToken cancellationToken = default);
    /// <summary>
    /// Every field here is nullable, unlike the compressor create and the EQ update, which take
    /// every value.
    /// </summary>
    Task UpdateCompressorPresetAsync(Guid id, string? name, float? threshold, float? ratio, float? attackMs, float? releaseMs, float? makeupGain, CancellationToken cancellationToken = default);
    Task DeleteCompressorPresetAsync(Guid id, CancellationToken cancellationToken = default);
}
