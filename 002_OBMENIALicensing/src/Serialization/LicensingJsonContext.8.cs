using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// Source-generated JSON context for the licensing types persisted to disk.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]

// TTS API key persistence
[JsonSerializable(typeof(OBMENIA.Licensing.Platform.TtsKeyStoreFile))]
internal partial class LicensingJsonContext : JsonSerializerContext { }
