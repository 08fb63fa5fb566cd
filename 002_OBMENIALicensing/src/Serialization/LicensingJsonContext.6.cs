using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Platform;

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
[JsonSerializable(typeof(OfflineRequest))]
[JsonSerializable(typeof(OfflineLicenseEnvelope))]
[JsonSerializable(typeof(UninstallInfo))]
[JsonSerializable(typeof(TtsKeyStoreFile))]
public partial class LicensingJsonContext : JsonSerializerContext;
