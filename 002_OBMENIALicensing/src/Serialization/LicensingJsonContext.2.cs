/*
 * Declares the System.Text.Json serializer context that covers the licensing request and response
 * shapes, plus the offline license, uninstall and key-store file models. Source generation builds
 * metadata for each type named in the attributes, so callers pass this context to the serializer.
 * This lets them avoid runtime reflection. The warning suppression silences
 * nullable-initialization and unread-parameter warnings across the file.
 */
#pragma warning disable CS8618, CS9113

namespace OBMENIA.Licensing.Serialization
{
    using OBMENIA.Licensing.Models;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;


    // The options apply to every listed type: a property such as LicenseKey is written and read as
    // "license_key", and null properties are left out when writing. General defaults keep name
    // matching case-sensitive on read, so "License_Key" would not bind. Each closed generic, such
    // as ApiResponse<TrialResponseData>, needs its own attribute. A new response data type must
    // therefore be added here before it can be deserialized through this context.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(JsonSerializerDefaults.General, PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ActivateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ValidateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.DeactivateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.TrialRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<RenewalLinkResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<SoundMachineSessionResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<ActivateResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<ValidateResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<DeactivateResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Serialization.ApiResponse<TrialResponseData>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Models.OfflineRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Models.OfflineLicenseEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Platform.UninstallInfo))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OBMENIA.Licensing.Platform.TtsKeyStoreFile))]
    public partial class LicensingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
