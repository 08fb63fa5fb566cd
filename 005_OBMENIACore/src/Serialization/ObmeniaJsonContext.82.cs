/*
 * Writes PlayerStateChangedEvent values as JSON with a Utf8JsonWriter, describes that event's six
 * initializer parameters for reading it back, and builds and caches JSON metadata for
 * PlayerVolumeChangedEvent. The write handler emits properties in a fixed order and passes enum
 * values to the PlaybackState and NullableStopReason type infos on this context. The
 * PlayerVolumeChangedEvent property asks Options for its type info once and keeps it in a backing
 * field. Create_PlayerVolumeChangedEvent builds object metadata unless
 * TryGetTypeInfoForRuntimeCustomConverter already supplies one.
 */
#pragma warning disable CS0162, CS0219, CS8981, SYSLIB1220, SYSLIB1221, SYSLIB1222, SYSLIB1223

namespace OBMENIA.Core.Serialization
{
    public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void PlayerStateChangedEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Events.PlayerStateChangedEvent value)
        {
            // A null event becomes a JSON null literal instead of an object, so callers can pass
            // null without checking first.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // EventType is left out entirely when it is null rather than written as null, while
            // PlayerId, EventId and Timestamp are always written.
            string __value_EventType = value.EventType;
            if (__value_EventType != null)
            {
                writer.WriteString(PropName_eventType, __value_EventType);
            }

            writer.WriteString(PropName_playerId, value.PlayerId);
            writer.WritePropertyName(PropName_oldState);
            // Serialize writes only a value, so the property name must be written first. Routing
            // the enum through the PlaybackState type info applies whatever converter that info
            // carries.
            global::System.Text.Json.JsonSerializer.Serialize<global::OBMENIA.Core.Domain.Enums.PlaybackState>(writer, value.OldState, PlaybackState);
            writer.WritePropertyName(PropName_newState);
            global::System.Text.Json.JsonSerializer.Serialize<global::OBMENIA.Core.Domain.Enums.PlaybackState>(writer, value.NewState, PlaybackState);
            global::System.Nullable<global::OBMENIA.Core.Domain.Enums.StopReason> __value_StopReason = value.StopReason;
            // A StopReason with no value produces no stopReason key at all, not "stopReason":
            // null, so readers must treat a missing key as null.
            if (__value_StopReason.HasValue)
            {
                writer.WritePropertyName(PropName_stopReason);
                global::System.Text.Json.JsonSerializer.Serialize<global::System.Nullable<global::OBMENIA.Core.Domain.Enums.StopReason>>(writer, __value_StopReason, NullableStopReason);
            }

            // EventId and Timestamp are written last, after the event-specific fields. The
            // DateTime overload of WriteString writes an ISO 8601 string.
            writer.WriteString(PropName_eventId, value.EventId);
            writer.WriteString(PropName_timestamp, value.Timestamp);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The positions run from 0 to 5 and give the order of the args array handed to the creator
        /// delegate. IsMemberInitializer marks each value as set through an object initializer, not
        /// a constructor argument. StopReason is the only entry marked nullable.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PlayerStateChangedEventCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "PlayerId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "OldState",
                    ParameterType = typeof(global::OBMENIA.Core.Domain.Enums.PlaybackState),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "NewState",
                    ParameterType = typeof(global::OBMENIA.Core.Domain.Enums.PlaybackState),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "StopReason",
                    ParameterType = typeof(global::System.Nullable<global::OBMENIA.Core.Domain.Enums.StopReason>),
                    Position = 3,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "EventId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Timestamp",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// The first call fills the field through Options.GetTypeInfo, and later calls return that
        /// cached instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlayerVolumeChangedEvent> PlayerVolumeChangedEvent
        {
            get => _PlayerVolumeChangedEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlayerVolumeChangedEvent>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Events.PlayerVolumeChangedEvent));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlayerVolumeChangedEvent> Create_PlayerVolumeChangedEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When a custom converter for this type is found at runtime, its type info is used and
            // the metadata below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Events.PlayerVolumeChangedEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlayerVolumeChangedEvent> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Events.PlayerVolumeChangedEvent> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Events.PlayerVolumeChangedEvent>
                {
                    // With ObjectCreator null, instances are built only through the parameterized
                    // creator. Its indices must match PlayerVolumeChangedEventCtorParamInit, for
                    // example args[1] cast to Level becomes Volume and args[4] becomes Timestamp.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Events.PlayerVolumeChangedEvent { PlayerId = (global::System.Guid)args[0], Volume = (global::OBMENIA.Core.Domain.ValueObjects.Level)args[1], IsMuted = (bool)args[2], EventId = (global::System.Guid)args[3], Timestamp = (global::System.DateTime)args[4] },
                    PropertyMetadataInitializer = _ => PlayerVolumeChangedEventPropInit(options),
                    ConstructorParameterMetadataInitializer = PlayerVolumeChangedEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.PlayerVolumeChangedEvent).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PlayerVolumeChangedEventSerializeHandler,
                };
                // The writer can call PlayerVolumeChangedEventSerializeHandler directly for this
                // type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Number handling is left unset at the type level.
                jsonTypeInfo.NumberHandling = null;
            }
            // This runs on both branches, so the converter-supplied info also records this context
            // as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
