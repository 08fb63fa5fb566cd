namespace OBMENIA.Licensing.Abstractions;

/// <summary>
/// Abstracts secure storage for the cloud-TTS provider keys. Mirrors
/// <see cref="ILicenseStore"/>'s pluggable platform pattern.
///
/// Two distinct entries are stored independently — Azure Speech keys
/// (region-bound) and ElevenLabs keys (account-bound). Callers may set
/// either, both, or neither.
/// </summary>
public interface ITtsKeyStore
{
    /// <summary>
    /// Saves or replaces the Azure Speech key for the current user.
    /// Pass null/empty to clear. The region may be supplied empty without
    /// rejecting the save.
    /// </summary>
    Task SaveAzureAsync(string? key, string? region);

    /// <summary>
    /// Loads the Azure Speech key + region for the current user. Returns null
    /// when never set. The region may be empty if the user saved a key without one.
    /// </summary>
    Task<AzureTtsCredentials?> LoadAzureAsync();

    /// <summary>Clears the stored Azure Speech credentials.</summary>
    Task DeleteAzureAsync();

    /// <summary>
    /// Saves or replaces the ElevenLabs xi-api-key for the current user.
    /// Pass null/empty to clear. ElevenLabs keys are account-bound, not
    /// region-bound, so no region is needed here.
    /// </summary>
    Task SaveElevenLabsAsync(string? key);

    /// <summary>Loads the ElevenLabs key for the current user. Returns null when never set.</summary>
    Task<ElevenLabsTtsCredentials?> LoadElevenLabsAsync();

    /// <summary>Clears the stored ElevenLabs credentials.</summary>
    Task DeleteElevenLabsAsync();
}

/// <summary>Credentials for Microsoft Azure Speech Services.</summary>
/// <param name="Key">The Azure Speech subscription key.</param>
/// <param name="Region">The Azure region (e.g. <c>uksouth</c>) the key was issued for.</param>
public sealed record AzureTtsCredentials(string Key, string Region);

/// <summary>Credentials for ElevenLabs.</summary>
/// <param name="Key">The ElevenLabs xi-api-key.</param>
public sealed record ElevenLabsTtsCredentials(string Key);
