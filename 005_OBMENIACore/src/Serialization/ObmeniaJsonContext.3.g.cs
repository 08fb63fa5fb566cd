#pragma warning disable CS0618
namespace OBMENIA.Core.Serialization
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    
    public partial class ObmeniaJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void AudioLevelSerializeHandler(Utf8JsonWriter writer, global::OBMENIA.Core.Events.AudioLevel value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_rms, value.Rms);
            writer.WriteNumber(PropName_peak, value.Peak);
            writer.WriteNumber(PropName_peakHold, value.PeakHold);
            if (value.RmsR is { } rmsR)
            {
                writer.WritePropertyName(PropName_rmsR);
                JsonSerializer.Serialize(writer, rmsR, NullableSingle);
            }

            if (value.PeakR is { } peakR)
            {
                writer.WritePropertyName(PropName_peakR);
                JsonSerializer.Serialize(writer, peakR, NullableSingle);
            }

            if (value.PeakHoldR is { } peakHoldR)
            {
                writer.WritePropertyName(PropName_peakHoldR);
                JsonSerializer.Serialize(writer, peakHoldR, NullableSingle);
            }

            writer.WriteEndObject();
        }
        
        private static JsonParameterInfoValues[] AudioLevelCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Rms",
                ParameterType = typeof(float),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Peak",
                ParameterType = typeof(float),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "PeakHold",
                ParameterType = typeof(float),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = (float)0,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "RmsR",
                ParameterType = typeof(float?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "PeakR",
                ParameterType = typeof(float?),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "PeakHoldR",
                ParameterType = typeof(float?),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public JsonTypeInfo<global::OBMENIA.Core.Events.DomainEvent> DomainEvent
        {
            get => _DomainEvent ??= (JsonTypeInfo<global::OBMENIA.Core.Events.DomainEvent>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Events.DomainEvent));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Events.DomainEvent> Create_DomainEvent(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Events.DomainEvent>(options, out JsonTypeInfo<global::OBMENIA.Core.Events.DomainEvent> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::OBMENIA.Core.Events.DomainEvent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator =  null,
                    PropertyMetadataInitializer = _ => DomainEventPropInit(options),
                    ConstructorParameterMetadataInitializer =  null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = DomainEventSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Events.DomainEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] DomainEventPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
            
            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.DomainEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.DomainEvent)obj).EventId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            var info1 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.DomainEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.DomainEvent)obj).Timestamp,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Timestamp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("Timestamp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info1);
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::OBMENIA.Core.Events.DomainEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.DomainEvent)obj).EventType,
                Setter =  null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            return properties;
        }

        private void DomainEventSerializeHandler(Utf8JsonWriter writer, global::OBMENIA.Core.Events.DomainEvent value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_eventId, value.EventId);
            writer.WriteString(PropName_timestamp, value.Timestamp);
            if (value.EventType is { } EventTypeValue)
            {
                writer.WriteString(PropName_eventType, EventTypeValue);
            }

            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::OBMENIA.Core.Events.DuckingChangedEvent> DuckingChangedEvent
        {
            get => _DuckingChangedEvent ?? (_DuckingChangedEvent = (JsonTypeInfo<global::OBMENIA.Core.Events.DuckingChangedEvent>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Events.DuckingChangedEvent)));
        }
        
        private JsonTypeInfo<global::OBMENIA.Core.Events.DuckingChangedEvent> Create_DuckingChangedEvent(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Events.DuckingChangedEvent>(options, out JsonTypeInfo<global::OBMENIA.Core.Events.DuckingChangedEvent> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::OBMENIA.Core.Events.DuckingChangedEvent> objectInfo = new()
                {
                    ObjectCreator =  null,
                    ObjectWithParameterizedConstructorCreator =  static args => new global::OBMENIA.Core.Events.DuckingChangedEvent
                    {
                        SourcePlayerId = (global::System.Guid)args[0],
                        Cause = (string)args[1],
                        SourceName = (string)args[2],
                        IsDucking = (bool)args[3],
                        DuckLevel = (float)args[4],
                        DuckedPlayerIds = (global::System.Collections.Generic.IReadOnlySet<global::System.Guid>)args[5],
                        ZoneIds = (global::System.Collections.Generic.IReadOnlySet<global::System.Guid>)args[6],
                        EventId = (global::System.Guid)args[7],
                        Timestamp = (global::System.DateTime)args[8]
                    },
                    PropertyMetadataInitializer = _ => DuckingChangedEventPropInit(options),
                    ConstructorParameterMetadataInitializer = DuckingChangedEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DuckingChangedEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Type.EmptyTypes, null),
                    SerializeHandler = DuckingChangedEventSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Events.DuckingChangedEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618
