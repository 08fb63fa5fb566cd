#if NET7_0_OR_GREATER
namespace OBMENIA.Core.Serialization
{
    using global::OBMENIA.Core.Events;
    using System;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    /// <summary>
    /// Source-generated JSON context for all serializable OBMENIA types.
    /// This eliminates reflection-based serialization and works on Android/iOS.
    /// </summary>
    public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PlayerFailoverChangedEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.PlayerFailoverChangedEvent)obj).EventType,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent).GetProperty("EventType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.PlayerFailoverChangedEvent)obj).PlayerId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlayerId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent).GetProperty("PlayerId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.PlayerFailoverChangedEvent)obj).IsOnBackup,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsOnBackup",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent).GetProperty("IsOnBackup", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.PlayerFailoverChangedEvent)obj).Reason,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>()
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
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>()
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
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("Timestamp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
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
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            
            return properties;
        }
        
        private void PlayerFailoverChangedEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Events.PlayerFailoverChangedEvent? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            string? typedValueEventType = ((global::OBMENIA.Core.Events.DomainEvent)value).EventType;
            if (typedValueEventType != null)
            {
                writer.WriteString(PropName_eventType, typedValueEventType);
            }
            
            writer.WriteString(PropName_playerId, value.PlayerId);
            
            writer.WriteBoolean(PropName_isOnBackup, value.IsOnBackup);
            
            string? typedValueReason = value.Reason;
            if (typedValueReason != null)
            {
                writer.WriteString(PropName_reason, typedValueReason);
            }
            
            writer.WriteString(PropName_eventId, ((global::OBMENIA.Core.Events.DomainEvent)value).EventId);
            
            writer.WriteString(PropName_timestamp, ((global::OBMENIA.Core.Events.DomainEvent)value).Timestamp);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PlayerFailoverChangedEventCtorParamInit()
        {
            
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    Name = "PlayerId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    Name = "IsOnBackup",
                    ParameterType = typeof(bool),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    Name = "Reason",
                    ParameterType = typeof(string),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    Name = "EventId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    Name = "Timestamp",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlayerStateChangedEvent> PlayerStateChangedEvent
        {
            get => _PlayerStateChangedEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlayerStateChangedEvent>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Events.PlayerStateChangedEvent));
        }
    }
}
#endif
