/*
 * Provides System.Text.Json metadata for four domain enums and the AgcSettings value object. Each
 * public property fetches a JsonTypeInfo once through Options.GetTypeInfo and keeps it in a
 * backing field. Each Create_ method builds the info for one type. It first lets a converter
 * registered on the options take over, and only otherwise builds enum value info or object info.
 * On both paths the result is stamped with this context as its originating resolver.
 */
namespace OBMENIA.Core.Serialization {
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    public partial class ObmeniaJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {

        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.TtsProviderType> TtsProviderType {
            // The ?? assignment means only the first read calls Options.GetTypeInfo and casts the
            // result to the generic form for the same type; later reads return the stored info.
            get => _TtsProviderType ?? (_TtsProviderType = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.TtsProviderType>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.TtsProviderType)));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.TtsProviderType> Create_TtsProviderType(JsonSerializerOptions options) {
            // When the options carry a converter for this enum, its info is used as returned and
            // the built-in enum handling below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.TtsProviderType>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.TtsProviderType> jsonTypeInfo)) {
                // This is the library's standard enum converter for these options, which by
                // default reads and writes the enum's numeric value.
                JsonConverter customConverter = JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.TtsProviderType>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.TtsProviderType>(options, customConverter);
            }

            // This runs on both paths, so info from a runtime converter is also tagged with this
            // context. The same closing two lines repeat in every Create_ method.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.UserRole> UserRole {
            get => _UserRole ?? (_UserRole = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.UserRole>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.UserRole)));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.UserRole> Create_UserRole(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.UserRole>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.UserRole> jsonTypeInfo)) {
                JsonConverter customConverter = JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.UserRole>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.UserRole>(options, customConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.VolumeScale> VolumeScale {
            get => _VolumeScale ?? (_VolumeScale = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.VolumeScale>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.VolumeScale)));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.VolumeScale> Create_VolumeScale(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.VolumeScale>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.VolumeScale> jsonTypeInfo)) {
                JsonConverter customConverter = JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.VolumeScale>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.VolumeScale>(options, customConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ZoneKind> ZoneKind {
            get => _ZoneKind ?? (_ZoneKind = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ZoneKind>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.ZoneKind)));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ZoneKind> Create_ZoneKind(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.ZoneKind>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ZoneKind> jsonTypeInfo)) {
                JsonConverter customConverter = JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.ZoneKind>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.ZoneKind>(options, customConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings> AgcSettings {
            get => _AgcSettings ?? (_AgcSettings = (JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings> Create_AgcSettings(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings> jsonTypeInfo)) {
                // Deserialization creates the object with its parameterless constructor and then
                // sets its properties, because both constructor-parameter hooks are null. Property
                // metadata comes from AgcSettingsPropInit using the captured options; the
                // initializer ignores its context argument. Writing goes through
                // AgcSettingsSerializeHandler. The attribute-provider factory looks up the
                // parameterless instance constructor, whether it is public or not.
                JsonObjectInfoValues<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings> objectInfo = new JsonObjectInfoValues<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings>() {
                    ObjectCreator = () => new global::OBMENIA.Core.Domain.ValueObjects.AgcSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => AgcSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AgcSettingsSerializeHandler
                };
                // CreateObjectInfo combines these values into the object contract bound to the
                // given options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Domain.ValueObjects.AgcSettings>(options, objectInfo);
                // This happens only on the fallback path and leaves no type-level number handling
                // set on AgcSettings.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
