using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
[JsonSerializable(typeof(Models.OfflineRequest))]
[JsonSerializable(typeof(OfflineLicenseEnvelope))]
[JsonSerializable(typeof(UninstallInfo))]
[JsonSerializable(typeof(Platform.TtsKeyStoreFile))]
public partial class LicensingJsonContext : JsonSerializerContext
{
}
