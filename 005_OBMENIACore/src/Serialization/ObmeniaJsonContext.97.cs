/*
 * Describes two event types to System.Text.Json through the ObmeniaJsonContext resolver.
 * UkraineAlarmStatusChangedEventSerializeHandler writes an alarm status event straight to a
 * Utf8JsonWriter, and its parameter table lists that event's init members for object creation. For
 * WorkspaceChangedEvent, the public property caches a JsonTypeInfo resolved through Options.
 * Create_WorkspaceChangedEvent builds that info when the options register no custom converter for
 * the type, combining a creator lambda, property and parameter initializers and a serialize
 * handler.
 */
#pragma warning disable
namespace OBMENIA.Core.Serialization
{
    using global::OBMENIA.Core.Abstractions;
    using global::OBMENIA.Core.Domain.Entities;
    using global::OBMENIA.Core.Domain.Enums;
    using global::OBMENIA.Core.Domain.ValueObjects;
    using global::OBMENIA.Core.Events;
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class ObmeniaJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void UkraineAlarmStatusChangedEventSerializeHandler(Utf8JsonWriter writer, global::OBMENIA.Core.Events.UkraineAlarmStatusChangedEvent? value)
        {
            // A null event becomes the JSON literal null rather than an empty object, and nothing
            // else is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                string propValue = value.EventType;
                // A null string is skipped, so the property is left out of the output instead of
                // being written as null. State and Message below follow the same rule.
                if (propValue != null)
                {
                    writer.WriteString(PropName_eventType, propValue);
                }
            }

            {
                string propValue = value.State;
                if (propValue != null)
                {
                    writer.WriteString(PropName_state, propValue);
                }
            }

            {
                global::System.Nullable<global::System.DateTimeOffset> propValue = value.LastPollAt;
                // Only a value with HasValue true is written, through the NullableDateTimeOffset
                // type info. An unset poll time leaves lastPollAt out.
                if (propValue != null)
                {
                    writer.WritePropertyName(PropName_lastPollAt);
                    JsonSerializer.Serialize(writer, propValue, NullableDateTimeOffset);
                }
            }

            {
                global::System.Nullable<global::System.DateTimeOffset> propValue = value.RetryAt;
                if (propValue != null)
                {
                    writer.WritePropertyName(PropName_retryAt);
                    JsonSerializer.Serialize(writer, propValue, NullableDateTimeOffset);
                }
            }

            // ActiveRegions is a plain int, so it is always written, including zero.
            writer.WriteNumber(PropName_activeRegions, value.ActiveRegions);

            {
                string propValue = value.Message;
                if (propValue != null)
                {
                    writer.WriteString(PropName_message, propValue);
                }
            }

            // EventId and Timestamp are value types and are written unconditionally before the
            // object is closed. The Guid is written in its hyphenated text form and the DateTime
            // as an ISO 8601 string.
            writer.WriteString(PropName_eventId, value.EventId);
            writer.WriteString(PropName_timestamp, value.Timestamp);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] UkraineAlarmStatusChangedEventCtorParamInit()
        {
            // Each entry is flagged IsMemberInitializer, marking an init member rather than a true
            // constructor argument. Position is its slot in the creation argument array; for
            // example, ActiveRegions lands in slot 3. LastPollAt, RetryAt and Message are the
            // entries that accept null.
            return [new() { Name = "State", ParameterType = typeof(string), Position = 0, IsNullable = false, IsMemberInitializer = true },
            new() { Name = "LastPollAt", ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>), Position = 1, IsNullable = true, IsMemberInitializer = true },
            new() { Name = "RetryAt", ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>), Position = 2, IsNullable = true, IsMemberInitializer = true },
            new() { Name = "ActiveRegions", ParameterType = typeof(int), Position = 3, IsNullable = false, IsMemberInitializer = true },
            new() { Name = "Message", ParameterType = typeof(string), Position = 4, IsNullable = true, IsMemberInitializer = true },
            new() { Name = "EventId", ParameterType = typeof(global::System.Guid), Position = 5, IsNullable = false, IsMemberInitializer = true },
            new() { Name = "Timestamp", ParameterType = typeof(global::System.DateTime), Position = 6, IsNullable = false, IsMemberInitializer = true }];
        }

        public JsonTypeInfo<global::OBMENIA.Core.Events.WorkspaceChangedEvent> WorkspaceChangedEvent
        {
            // The first access resolves the metadata through Options and stores it in the backing
            // field, and later calls return the cached instance.
            get => _WorkspaceChangedEvent ??= (JsonTypeInfo<global::OBMENIA.Core.Events.WorkspaceChangedEvent>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Events.WorkspaceChangedEvent));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Events.WorkspaceChangedEvent> Create_WorkspaceChangedEvent(JsonSerializerOptions options)
        {
            // If the options supply a custom converter for this type, that info is used and the
            // object metadata below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Events.WorkspaceChangedEvent>(options, out JsonTypeInfo<global::OBMENIA.Core.Events.WorkspaceChangedEvent> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::OBMENIA.Core.Events.WorkspaceChangedEvent>
                {
                    // With no parameterless creator, instances come only from the lambda, which
                    // reads args by index from Name at 0 to Timestamp at 5. These indexes must
                    // match the positions from WorkspaceChangedEventCtorParamInit. The attribute
                    // provider looks up the public or non-public parameterless constructor by
                    // reflection.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Events.WorkspaceChangedEvent(){ 
                        Name = (global::System.String)args[0],
                        FilePath = (global::System.String)args[1],
                        IsDirty = (global::System.Boolean)args[2],
                        LastSaved = (global::System.DateTime)args[3],
                        EventId = (global::System.Guid)args[4],
                        Timestamp = (global::System.DateTime)args[5]
                    }
                    ,
                    PropertyMetadataInitializer = _ => WorkspaceChangedEventPropInit(options),
                    ConstructorParameterMetadataInitializer = WorkspaceChangedEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.WorkspaceChangedEvent).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WorkspaceChangedEventSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Events.WorkspaceChangedEvent>(options, objectInfo);
                // A null NumberHandling sets no type-level override.
                jsonTypeInfo.NumberHandling = null;
            }
            // This runs on both branches, so the returned info names this context as its resolver
            // whether it came from a custom converter or from the metadata above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
