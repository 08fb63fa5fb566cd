/*
 * Supplies System.Text.Json metadata that lets PlaylistChangedEvent be read and written through
 * this context without reflection-based discovery of its members. The public property fetches the
 * type info from Options once and caches it, and Create_PlaylistChangedEvent builds that info from
 * three pieces: a property list, a constructor parameter list and a direct serialize handler. On
 * reading, the three value members are collected first and then passed by position to a creator
 * that sets them in an object initializer. On writing, the handler emits the members itself,
 * leaving out EventType when it is null.
 */
#pragma warning disable CS0472 // The result of the expression is always 'true' since a value of type is never equal to 'null'
#pragma warning disable CA1810 // Initialize reference type static fields inline

namespace OBMENIA.Core.Serialization
{
    using System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using OBMENIA.Core.Events;

    public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// The ?? check makes only the first access call Options.GetTypeInfo. Later accesses return
        /// the instance stored in _PlaylistChangedEvent. The assignment is not synchronized, so
        /// concurrent first calls may each do the lookup, and the last one stored wins.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlaylistChangedEvent> PlaylistChangedEvent => _PlaylistChangedEvent ?? (_PlaylistChangedEvent = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlaylistChangedEvent>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent)));

        /// <summary>
        /// Builds the type info for PlaylistChangedEvent against the given options and ties the
        /// result to this context. When the options hold a runtime custom converter for the type,
        /// the converter's info is used as it is, and none of the object metadata below is built.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlaylistChangedEvent> Create_PlaylistChangedEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Events.PlaylistChangedEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.PlaylistChangedEvent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Events.PlaylistChangedEvent>
                {
                    // There is no parameterless creator, so each read goes through the
                    // parameterized creator. Its args indices must match the Position values in
                    // PlaylistChangedEventCtorParamInit: 0 is PlaylistId, 1 is EventId and 2 is
                    // Timestamp. If those are reordered, the Guid or DateTime casts here fail.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Events.PlaylistChangedEvent() { PlaylistId = (global::System.Guid)args[0], EventId = (global::System.Guid)args[1], Timestamp = (global::System.DateTime)args[2] },
                    PropertyMetadataInitializer = _ => ObmeniaJsonContext.PlaylistChangedEventPropInit(options),
                    ConstructorParameterMetadataInitializer = ObmeniaJsonContext.PlaylistChangedEventCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PlaylistChangedEventSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so type info that came from a custom converter is also marked
            // as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns five property entries in a fixed order. Three of them are init-only values, and
        /// two are read-only EventType getters: one declared on PlaylistChangedEvent and one
        /// declared on DomainEvent.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PlaylistChangedEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // EventType is virtual and has no setter, so it can be written out but is never
                // assigned on reading.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.PlaylistChangedEvent)obj).EventType,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent).GetProperty("EventType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks the EventType getter as not returning null for nullability checks. The
            // serialize handler still guards against null at runtime.
            properties[0].IsGetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Events.PlaylistChangedEvent)obj).PlaylistId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlaylistId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent).GetProperty("PlaylistId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                // EventId is declared on the DomainEvent base class, so both the getter and the
                // attribute lookup use DomainEvent rather than the derived type.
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
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                // Timestamp also comes from DomainEvent. Like EventId, it is filled only through
                // args[2] of the parameterized creator.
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
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("Timestamp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // This entry reads EventType through a DomainEvent cast. Because the property is
                // virtual, the call still reaches the override on the runtime type.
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
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.DomainEvent).GetProperty("EventType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[4].IsGetNullable = false;

            return properties;
        }

        /// <summary>
        /// Describes the three values the creator receives. IsMemberInitializer true means they are
        /// assigned as initializer members, not passed to a real constructor. Each is a
        /// non-nullable value type, so reading null JSON into them does not succeed.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PlaylistChangedEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "PlaylistId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "EventId",
                ParameterType = typeof(global::System.Guid),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Timestamp",
                ParameterType = typeof(global::System.DateTime),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        private void PlaylistChangedEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, OBMENIA.Core.Events.PlaylistChangedEvent value)
        {
            // A null event is written as a bare JSON null instead of an object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // EventType is read once into a local, so the getter runs a single time. A null result
            // leaves the property out of the output entirely.
            string __value_EventType = value.EventType;
            if (__value_EventType != null)
            {
                writer.WriteString(PropName_eventType, __value_EventType);
            }

            // Guid and DateTime are value types and are always written. WriteString emits the Guid
            // in its standard hyphenated form and the DateTime as ISO 8601 text.
            writer.WriteString(PropName_playlistId, value.PlaylistId);
            writer.WriteString(PropName_eventId, value.EventId);
            writer.WriteString(PropName_timestamp, value.Timestamp);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Same lazy cached lookup for ProcessAttachmentChangedEvent, stored in
        /// _ProcessAttachmentChangedEvent after the first access.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.ProcessAttachmentChangedEvent> ProcessAttachmentChangedEvent => _ProcessAttachmentChangedEvent ?? (_ProcessAttachmentChangedEvent = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Events.ProcessAttachmentChangedEvent>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Events.ProcessAttachmentChangedEvent)));
    }
}
