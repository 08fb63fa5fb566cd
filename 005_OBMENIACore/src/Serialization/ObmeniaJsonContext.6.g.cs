#pragma warning disable CS8669
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CA1508
#pragma warning disable CA1860

namespace OBMENIA.Core.Serialization
{
    public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.SettingsChangedEvent> Create_SettingsChangedEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Events.SettingsChangedEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.SettingsChangedEvent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Events.SettingsChangedEvent>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Events.SettingsChangedEvent(){ AuthEnabled = (bool)args[0], ExposeToLocalNetwork = (bool)args[1], EventId = (global::System.Guid)args[2], Timestamp = (global::System.DateTime)args[3] },
                    PropertyMetadataInitializer = _ => SettingsChangedEventPropInit(options),
                    ConstructorParameterMetadataInitializer = SettingsChangedEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.SettingsChangedEvent).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SettingsChangedEventSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Events.SettingsChangedEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SettingsChangedEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::OBMENIA.Core.Events.SettingsChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.SettingsChangedEvent)obj).EventType,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.SettingsChangedEvent).GetProperty("EventType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.SettingsChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.SettingsChangedEvent)obj).AuthEnabled,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AuthEnabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.SettingsChangedEvent).GetProperty("AuthEnabled", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.SettingsChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.SettingsChangedEvent)obj).ExposeToLocalNetwork,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExposeToLocalNetwork",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.SettingsChangedEvent).GetProperty("ExposeToLocalNetwork", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.DomainEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.DomainEvent)obj).EventId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.DomainEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.DomainEvent)obj).Timestamp,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Timestamp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("Timestamp", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::OBMENIA.Core.Events.DomainEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.DomainEvent)obj).EventType,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;

            return properties;
        }
        private void SettingsChangedEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Events.SettingsChangedEvent? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? __prop0_value = value.EventType;
            if (__prop0_value != null)
            {
                writer.WriteString(PropName_eventType, __prop0_value);
            }

            writer.WriteBoolean(PropName_authEnabled, value.AuthEnabled);
            writer.WriteBoolean(PropName_exposeToLocalNetwork, value.ExposeToLocalNetwork);
            writer.WriteString(PropName_eventId, value.EventId);
            writer.WriteString(PropName_timestamp, value.Timestamp);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SettingsChangedEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "AuthEnabled",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ExposeToLocalNetwork",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "EventId",
                ParameterType = typeof(global::System.Guid),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Timestamp",
                ParameterType = typeof(global::System.DateTime),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
    }
}
