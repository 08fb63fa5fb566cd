using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;
using OBMENIA.Licensing.Serialization;

namespace OBMENIA.Licensing.Platform;

/// <summary>
/// <see cref="ITtsKeyStore"/> for Windows.
///
/// Both the Azure Speech keys (region-bound) and the ElevenLabs key are
/// protected per-user with <see cref="System.Security.Cryptography.ProtectedData"/>
/// (DPAPI, <see cref="System.Security.Cryptography.DataProtectionScope.CurrentUser"/>)
/// and stored at <c>%APPDATA%\OBMENIA\tts-keys.dat</c>. Each entry is optional —
/// either or both may be absent.
///
/// Storage shape on disk is a single JSON document protected as a whole with
/// ProtectedData. If the file is unreadable (different user/machine, manual
/// tampering, partial write) we log and return null on load rather than
/// propagating a crypto exception to the caller.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTtsKeyStore : ITtsKeyStore
{
    private const string FileName = "tts-keys.dat";
    private readonly string _filePath;
    private readonly ILogger<WindowsTtsKeyStore> _logger;

    /// <summary>
    /// Creates the store, resolving the per-user file path from
    /// <c>%APPDATA%\OBMENIA\tts-keys.dat</c>.
    /// </summary>
    /// <param name="logger">Logger for store diagnostics.</param>
    public WindowsTtsKeyStore(ILogger<WindowsTtsKeyStore> logger)
    {
        _logger = logger;
        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBMENIA");
        _filePath = Path.Combine(appDir, FileName);
    }

    /// <inheritdoc />
    public async Task SaveAzureAsync(string? key, string? region)
    {
        // The whole document is read, changed and written back, so saving one provider keeps the
        // other's entry. If the file was unreadable, a fresh document is used and the other entry
        // is lost.
        var file = await LoadFileAsync() ?? new TtsKeyStoreFile();
        // A null, empty or whitespace key clears the entry instead of storing a blank key.
        if (string.IsNullOrWhiteSpace(key))
        {
            file.Azure = null;
        }
        else
        {
            file.Azure = new TtsKeyEntry { Key = key, Region = region };
        }

        await SaveFileAsync(file);
    }

    /// <inheritdoc />
    public async Task<AzureTtsCredentials?> LoadAzureAsync()
    {
        var file = await LoadFileAsync();
        if (file?.Azure is null) return null;
        // An entry that is present but has a blank key counts as absent.
        if (string.IsNullOrWhiteSpace(file.Azure.Key)) return null;
        // A missing region is returned as an empty string, since the credentials record takes a
        // non-null region.
        return new AzureTtsCredentials(file.Azure.Key, file.Azure.Region ?? string.Empty);
    }

    /// <inheritdoc />
    public async Task DeleteAzureAsync()
    {
        var file = await LoadFileAsync();
        // With no readable file there is nothing to clear, and no empty file is created.
        if (file is null) return;
        file.Azure = null;
        await SaveFileAsync(file);
    }

    /// <inheritdoc />
    public async Task SaveElevenLabsAsync(string? key)
    {
        var file = await LoadFileAsync() ?? new TtsKeyStoreFile();
        file.ElevenLabs = string.IsNullOrWhiteSpace(key)
            ? null
            : new TtsKeyEntry { Key = key };

        await SaveFileAsync(file);
    }

    /// <inheritdoc />
    public async Task<ElevenLabsTtsCredentials?> LoadElevenLabsAsync()
    {
        var file = await LoadFileAsync();
        if (file?.ElevenLabs is null) return null;
        if (string.IsNullOrWhiteSpace(file.ElevenLabs.Key)) return null;
        return new ElevenLabsTtsCredentials(file.ElevenLabs.Key);
    }

    /// <inheritdoc />
    public async Task DeleteElevenLabsAsync()
    {
        var file = await LoadFileAsync();
        // Same rule as DeleteAzureAsync: no file is written when none could be loaded.
        if (file is null) return;
        file.ElevenLabs = null;
        await SaveFileAsync(file);
    }

    private async Task<TtsKeyStoreFile?> LoadFileAsync()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var protectedBytes = await File.ReadAllBytesAsync(_filePath);
            var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // A stored JSON null deserializes to null and is treated the same as a missing file.
            return JsonSerializer.Deserialize(plainBytes, LicensingJsonContext.Default.TtsKeyStoreFile);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // Deleting lets the next save start from a clean file. Failures other than crypto
            // errors leave the file in place.
            _logger.LogWarning(ex, "TTS key file is corrupt or was created by a different user/machine. Deleting.");
            TryDelete();
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read TTS key store at {Path}", _filePath);
            return null;
        }
    }

    private async Task SaveFileAsync(TtsKeyStoreFile file)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The context uses camelCase and omits null properties, so a cleared provider vanishes
            // from the JSON entirely.
            var plainBytes = JsonSerializer.SerializeToUtf8Bytes(file, LicensingJsonContext.Default.TtsKeyStoreFile);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                plainBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            await File.WriteAllBytesAsync(_filePath, protectedBytes);
            _logger.LogDebug("TTS key store saved to {Path}", _filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save TTS key store at {Path}", _filePath);
            // Rethrown so Save and Delete callers see that the change was not persisted.
            throw;
        }
    }

    private void TryDelete()
    {
        try
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete TTS key store at {Path}", _filePath);
        }
    }
}

/// <summary>
/// On-disk representation of the TTS key store. Both entries nullable —
/// the file may exist with 0, 1, or 2 entries depending on which providers
/// the user has configured.
/// </summary>
public sealed class TtsKeyStoreFile
{
    public TtsKeyEntry? Azure { get; set; }
    public TtsKeyEntry? ElevenLabs { get; set; }
}

/// <summary>
/// A single key/region pair as persisted. <see cref="Region"/> is null for
/// keys that don't have a region concept (ElevenLabs).
/// </summary>
public sealed class TtsKeyEntry
{
    /// <summary>
    /// Defaults to empty, so an entry with no key in the JSON is read as blank and rejected by the
    /// load methods.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string? Region { get; set; }
}
