#nullable enable annotations

namespace OBMENIA.Core.Serialization
{
    public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.ZoneDefinition> ZoneDefinition
        {
            get => _ZoneDefinition ?? (_ZoneDefinition = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.ZoneDefinition>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Entities.ZoneDefinition)));
        }
        private void ZoneSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Domain.Entities.Zone? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_definitionId, value.DefinitionId);
            string? __value_DeviceKey = value.DeviceKey;
            if (__value_DeviceKey != null)
            {
                writer.WriteString(PropName_deviceKey, __value_DeviceKey);
            }

            writer.WriteBoolean(PropName_isAssigned, value.IsAssigned);
            string? __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            writer.WriteString(PropName_deviceId, value.DeviceId);
            writer.WriteNumber(PropName_channelIndex, value.ChannelIndex);
            writer.WriteBoolean(PropName_isStereo, value.IsStereo);
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, ZoneKind);
            global::OBMENIA.Core.Domain.ValueObjects.StreamZoneSettings? __value_StreamSettings = value.StreamSettings;
            if (__value_StreamSettings != null)
            {
                writer.WritePropertyName(PropName_streamSettings);
                StreamZoneSettingsSerializeHandler(writer, __value_StreamSettings);
            }

            writer.WritePropertyName(PropName_streamState);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StreamState, StreamState);
            writer.WriteNumber(PropName_listenerCount, value.ListenerCount);
            string? __value_StreamError = value.StreamError;
            if (__value_StreamError != null)
            {
                writer.WriteString(PropName_streamError, __value_StreamError);
            }

            writer.WritePropertyName(PropName_volume);
            LevelSerializeHandler(writer, value.Volume);
            writer.WriteBoolean(PropName_isMuted, value.IsMuted);
            global::OBMENIA.Core.Domain.ValueObjects.EqualizerSettings? __value_Equalizer = value.Equalizer;
            if ((object?)__value_Equalizer != null)
            {
                writer.WritePropertyName(PropName_equalizer);
                EqualizerSettingsSerializeHandler(writer, __value_Equalizer);
            }

            global::OBMENIA.Core.Domain.ValueObjects.CompressorSettings? __value_Compressor = value.Compressor;
            if ((object?)__value_Compressor != null)
            {
                writer.WritePropertyName(PropName_compressor);
                CompressorSettingsSerializeHandler(writer, __value_Compressor);
            }

            writer.WriteNumber(PropName_rmsLevel, value.RmsLevel);
            writer.WriteNumber(PropName_peakLevel, value.PeakLevel);
            writer.WriteBoolean(PropName_isFavorite, value.IsFavorite);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ZoneCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DefinitionId",
                ParameterType = typeof(global::System.Guid),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DeviceKey",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "IsAssigned",
                ParameterType = typeof(bool),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DeviceId",
                ParameterType = typeof(global::System.Guid),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ChannelIndex",
                ParameterType = typeof(int),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "IsStereo",
                ParameterType = typeof(bool),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(global::OBMENIA.Core.Domain.Enums.ZoneKind),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "StreamSettings",
                ParameterType = typeof(global::OBMENIA.Core.Domain.ValueObjects.StreamZoneSettings),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.ZoneDefinition> Create_ZoneDefinition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Entities.ZoneDefinition>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.ZoneDefinition> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Domain.Entities.ZoneDefinition> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Domain.Entities.ZoneDefinition 
                    { 
                        Id = (global::System.Guid)args[0] 
                    },
                    PropertyMetadataInitializer = _ => ZoneDefinitionPropInit(options),
                    ConstructorParameterMetadataInitializer = ZoneDefinitionCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::OBMENIA.Core.Domain.Entities.ZoneDefinition).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ZoneDefinitionSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Domain.Entities.ZoneDefinition>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
