/*
 * Defines the request and response shapes for the API's text-to-speech key management and preview,
 * region lists, and alarm-service key settings. They only carry data, and init-only properties can
 * be set only at construction or during JSON deserialization.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Api.Contracts;

// -------------------------------------------------------
// TTS Key management
// -------------------------------------------------------

public sealed record TtsKeyStatusResponse
{
    public bool LicenseEnabled { get; init; }
    public bool AzureConfigured { get; init; }
    /// <summary>
    /// The null! initializer only silences nullable warnings, so this stays null until it is
    /// assigned.
    /// </summary>
    public string AzureRegion { get; init; } = null!;
    public bool ElevenLabsConfigured { get; init; }
}

public sealed record TtsKeyUpdateRequest
{
    public string Key { get; init; } = string.Empty;
    public string Region { get; init; } = string.Empty;
}

public sealed record TtsElevenLabsKeyRequest
{
    public string Key { get; init; } = string.Empty;
}

public sealed record TtsTestConnectionRequest
{
    /// <summary>
    /// A request that omits Provider is treated as Azure.
    /// </summary>
    public string Provider { get; init; } = "Azure"; // Azure | ElevenLabs
    public string Key { get; init; } = string.Empty;
    public string Region { get; init; } = string.Empty;
}

public sealed record TtsTestConnectionResponse
{
    public bool Success { get; init; }
    public string Message { get; init; } = null!;
}

// -------------------------------------------------------
// TTS Preview
// -------------------------------------------------------

public sealed record TtsPreviewRequest
{
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// This default is Windows, unlike the Azure default in TtsTestConnectionRequest.
    /// </summary>
    public string Provider { get; init; } = "Windows"; // Azure | ElevenLabs | Windows
    public string? VoiceId { get; init; }
    /// <summary>
    /// An omitted Rate becomes 1.0, and nothing here checks its range.
    /// </summary>
    public float Rate { get; init; } = 1.0f;
}

// -------------------------------------------------------
// Region settings
// -------------------------------------------------------

public sealed record RegionResponse
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string? ParentId { get; init; }
}

public sealed record RegionListResponse
{
    /// <summary>
    /// The [] initializer makes an omitted list empty rather than null.
    /// </summary>
    public List<RegionResponse> Regions { get; init; } = [];
}

// -------------------------------------------------------
// Ukraine Alarm settings
// -------------------------------------------------------

public sealed record UkraineAlarmSettingsResponse
{
    public bool KeySet { get; init; }

    /// <summary>
    /// With Never, KeyHint is always written to JSON, even when null, overriding any global
    /// ignore-null setting.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string KeyHint { get; init; } = null!;
}

public sealed record UpdateUkraineAlarmSettingsRequest
{
    /// <summary>
    /// If Key is missing from the body, it deserializes as null despite its non-nullable type.
    /// </summary>
    public string Key { get; init; } = null!;
}
