/*
 * Declares a System.Text.Json source-generated serializer context that holds compile-time metadata
 * for the licensing request bodies, the ApiResponse wrappers around each response payload, the
 * offline request and license envelope, the uninstall info and the TTS key store file. Callers use
 * its generated type info for both writing and reading these types, so every one of them shares
 * the same naming and null-handling options.
 */
namespace OBMENIA.Licensing.Serialization
{
    // SnakeCaseLower maps a property such as LicenseKey to "license_key", and WhenWritingNull
    // leaves out any property whose value is null. Reading is not affected by the ignore
    // condition.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ActivateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ValidateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.DeactivateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.TrialRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<global::OBMENIA.Licensing.Serialization.ActivateResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<global::OBMENIA.Licensing.Serialization.ValidateResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<global::OBMENIA.Licensing.Serialization.DeactivateResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<global::OBMENIA.Licensing.Serialization.TrialResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Models.OfflineRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Serialization.UninstallInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::OBMENIA.Licensing.Platform.TtsKeyStoreFile))]
    public partial class LicensingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
