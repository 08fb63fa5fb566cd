using System.Text.Json;
using System.Text.Json.Serialization;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Platform;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// System.Text.Json source generation context for all API request and response types.
/// Provides AOT-safe, allocation-efficient serialization with snake_case naming and
/// null-skipping for activate, validate, deactivate, and trial requests.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(ActivateRequest))]
[JsonSerializable(typeof(ValidateRequest))]
[JsonSerializable(typeof(DeactivateRequest))]
[JsonSerializable(typeof(TrialRequest))]
[JsonSerializable(typeof(RenewalLinkRequest))]
[JsonSerializable(typeof(ApiResponse<RenewalLinkResponseData>))]
[JsonSerializable(typeof(SoundMachineSessionRequest))]
[JsonSerializable(typeof(ApiResponse<SoundMachineSessionResponseData>))]
[JsonSerializable(typeof(ApiResponse<ActivateResponseData>))]
[JsonSerializable(typeof(ApiResponse<ValidateResponseData>))]
[JsonSerializable(typeof(ApiResponse<DeactivateResponseData>))]
[JsonSerializable(typeof(ApiResponse<TrialResponseData>))]
[JsonSerializable(typeof(OfflineRequest))]
[JsonSerializable(typeof(OfflineLicenseEnvelope))]
[JsonSerializable(typeof(UninstallInfo))]
[JsonSerializable(typeof(TtsKeyStoreFile))]
public partial class LicensingJsonContext : JsonSerializerContext
{
}
