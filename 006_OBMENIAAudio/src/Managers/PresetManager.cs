/*
 * Keeps EQ and compressor presets in an in-memory store that is loaded lazily from a JSON file in
 * the user's application data folder, and rewrites the whole file after each change that succeeds.
 * Every public method calls EnsureLoaded first. It then reads or changes the store under one
 * shared lock, and methods that change data then call Save. Reads return a new list, so callers
 * can enumerate it without holding the lock. The async methods finish synchronously and never look
 * at their cancellation tokens. Load and save failures are logged and never thrown to the caller.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Serialization;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// In-memory preset manager with JSON file persistence.
/// </summary>
public sealed class PresetManager : IPresetManager
{
    private readonly ILogger<PresetManager> _logger;
    /// <summary>
    /// Guards both _store and the one-time load. Save holds it only while serializing, so the disk
    /// write happens outside the lock.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Starts empty, so a missing file leaves the manager with no presets. EnsureLoaded replaces
    /// this whole object rather than filling it in.
    /// </summary>
    private PresetStore _store = new();
    /// <summary>
    /// Read without the lock as a fast path. It is set to true only inside the lock, even after a
    /// failed load, so a load is never retried.
    /// </summary>
    private bool _loaded;

    public PresetManager(ILogger<PresetManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Recomputed on each access and points to an OBMENIA subfolder of the roaming application data
    /// directory.
    /// </summary>
    private static string PresetsFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBMENIA",
            "presets.json");

    // ---- EQ Presets ----

    public Task<IReadOnlyList<EqPreset>> GetAllEqPresetsAsync(CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        lock (_lock)
            return Task.FromResult<IReadOnlyList<EqPreset>>(_store.EqPresets.ToList());
    }

    public Task<EqPreset?> GetEqPresetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        lock (_lock)
            return Task.FromResult(_store.EqPresets.Find(p => p.Id == id));
    }

    public Task<EqPreset> CreateEqPresetAsync(string name, float[] bands, CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        var preset = new EqPreset
        {
            Name = name,
            Bands = bands.Length == 10 ? bands : ResizeBands(bands)
        };
        lock (_lock)
            _store.EqPresets.Add(preset);
        // If Save fails it only logs, so the preset is still returned and exists in memory until a
        // later save succeeds.
        Save();
        _logger.LogInformation("Created EQ preset {Id}: {Name}", preset.Id, preset.Name);
        return Task.FromResult(preset);
    }

    public Task UpdateEqPresetAsync(Guid id, string? name, float[]? bands, CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        lock (_lock)
        {
            // An unknown id throws while the lock is held, before anything is changed or saved.
            var preset = _store.EqPresets.Find(p => p.Id == id)
                ?? throw new InvalidOperationException($"EQ preset {id} not found");

            // A null argument leaves that field unchanged, which lets callers update only some
            // fields.
            if (name is not null) preset.Name = name;
            if (bands is not null) preset.Bands = bands.Length == 10 ? bands : ResizeBands(bands);
        }
        Save();
        _logger.LogInformation("Updated EQ preset {Id}", id);
        return Task.CompletedTask;
    }

    public Task DeleteEqPresetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        bool removed;
        lock (_lock)
            removed = _store.EqPresets.RemoveAll(p => p.Id == id) > 0;

        // Deleting an id that is not there only logs a warning and skips the file write.
        if (!removed)
        {
            _logger.LogWarning("EQ preset {Id} not found for deletion", id);
            return Task.CompletedTask;
        }
        Save();
        _logger.LogInformation("Deleted EQ preset {Id}", id);
        return Task.CompletedTask;
    }

    // ---- Compressor Presets ----

    public Task<IReadOnlyList<CompressorPreset>> GetAllCompressorPresetsAsync(CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        lock (_lock)
            return Task.FromResult<IReadOnlyList<CompressorPreset>>(_store.CompressorPresets.ToList());
    }

    public Task<CompressorPreset?> GetCompressorPresetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        lock (_lock)
            return Task.FromResult(_store.CompressorPresets.Find(p => p.Id == id));
    }

    public Task<CompressorPreset> CreateCompressorPresetAsync(
        string name, float threshold, float ratio, float attackMs, float releaseMs, float makeupGain,
        CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        var preset = new CompressorPreset
        {
            Name = name,
            Threshold = threshold,
            Ratio = ratio,
            AttackMs = attackMs,
            ReleaseMs = releaseMs,
            MakeupGain = makeupGain
        };
        lock (_lock)
            _store.CompressorPresets.Add(preset);
        Save();
        _logger.LogInformation("Created compressor preset {Id}: {Name}", preset.Id, preset.Name);
        return Task.FromResult(preset);
    }

    public Task UpdateCompressorPresetAsync(
        Guid id, string? name, float? threshold, float? ratio, float? attackMs, float? releaseMs, float? makeupGain,
        CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        lock (_lock)
        {
            var preset = _store.CompressorPresets.Find(p => p.Id == id)
                ?? throw new InvalidOperationException($"Compressor preset {id} not found");

            if (name is not null) preset.Name = name;
            // Works like the EQ update: each null value keeps the stored setting.
            if (threshold.HasValue) preset.Threshold = threshold.Value;
            if (ratio.HasValue) preset.Ratio = ratio.Value;
            if (attackMs.HasValue) preset.AttackMs = attackMs.Value;
            if (releaseMs.HasValue) preset.ReleaseMs = releaseMs.Value;
            if (makeupGain.HasValue) preset.MakeupGain = makeupGain.Value;
        }
        Save();
        _logger.LogInformation("Updated compressor preset {Id}", id);
        return Task.CompletedTask;
    }

    public Task DeleteCompressorPresetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        bool removed;
        lock (_lock)
            removed = _store.CompressorPresets.RemoveAll(p => p.Id == id) > 0;

        if (!removed)
        {
            _logger.LogWarning("Compressor preset {Id} not found for deletion", id);
            return Task.CompletedTask;
        }
        Save();
        _logger.LogInformation("Deleted compressor preset {Id}", id);
        return Task.CompletedTask;
    }

    // ---- Persistence ----

    private void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_lock)
        {
            // Checked again because another thread may have finished loading while this one waited
            // for the lock.
            if (_loaded) return;

            try
            {
                if (File.Exists(PresetsFilePath))
                {
                    var json = File.ReadAllText(PresetsFilePath);
                    // A file whose content is the JSON literal null gives back null, which becomes
                    // an empty store.
                    _store = JsonSerializer.Deserialize(json, ObmeniaJsonContext.Default.PresetStore)
                        ?? new PresetStore();
                    _logger.LogInformation(
                        "Loaded {EqCount} EQ presets and {CompCount} compressor presets from {Path}",
                        _store.EqPresets.Count, _store.CompressorPresets.Count, PresetsFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load presets from {Path}, starting with empty store", PresetsFilePath);
                // After a corrupt or unreadable file, the store starts empty, and the next
                // successful Save overwrites that file with the new contents.
                _store = new PresetStore();
            }

            _loaded = true;
        }
    }

    private void Save()
    {
        try
        {
            // The application data folder may lack the OBMENIA subfolder on first save.
            var dir = Path.GetDirectoryName(PresetsFilePath);
            // Directory.CreateDirectory also creates any missing parent folders.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json;
            lock (_lock)
                json = JsonSerializer.Serialize(_store, ObmeniaJsonContext.Default.PresetStore);

            File.WriteAllText(PresetsFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save presets to {Path}", PresetsFilePath);
        }
    }

    /// <summary>
    /// Pads or truncates bands to exactly 10 values.
    /// </summary>
    private static float[] ResizeBands(float[] bands)
    {
        // New float arrays start as zeros. For example, 6 input bands are copied and bands 7 to 10
        // stay 0, while 12 input bands keep only the first 10.
        var result = new float[10];
        Array.Copy(bands, result, Math.Min(bands.Length, 10));
        return result;
    }
}
