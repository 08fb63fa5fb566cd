/*
 * Writes LevelUpdateEvent instances as JSON and supplies the metadata System.Text.Json uses to
 * build and read LevelUpdateEvent and LibraryScanCompletedEvent objects, as one part of the
 * partial ObmeniaJsonContext. The serialize handler walks the event's properties in a fixed order
 * and passes each dictionary to a handler for that dictionary type. The LibraryScanCompletedEvent
 * accessor resolves its type info once through Options and caches it.
 * Create_LibraryScanCompletedEvent assembles that type's info from a creator, property and
 * constructor-parameter initializers and a serialize handler.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

public partial class ObmeniaJsonContext : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private void LevelUpdateEventSerializeHandler(Utf8JsonWriter writer, LevelUpdateEvent? value)
    {
        // A null event becomes a JSON null literal instead of an empty object, and the method
        // returns before any property is written.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Each reference-typed property below is written only when it is non-null, so a missing
        // dictionary or event type is left out of the output rather than written as null.
        writer.WriteStartObject();
        var eventType = value.EventType;
        if (eventType is not null)
        {
            writer.WriteString(PropName_eventType, eventType);
        }

        var levels = value.Levels;
        if (levels is not null)
        {
            writer.WritePropertyName(PropName_levels);
            // Levels and ZoneLevels share one handler because both map strings to AudioLevel.
            IReadOnlyDictionaryStringAudioLevelSerializeHandler(writer, levels);
        }

        var zoneLevels = value.ZoneLevels;
        if (zoneLevels is not null)
        {
            writer.WritePropertyName(PropName_zoneLevels);
            IReadOnlyDictionaryStringAudioLevelSerializeHandler(writer, zoneLevels);
        }

        var positions = value.Positions;
        if (positions is not null)
        {
            writer.WritePropertyName(PropName_positions);
            IReadOnlyDictionaryStringDoubleSerializeHandler(writer, positions);
        }

        var agc = value.Agc;
        if (agc is not null)
        {
            writer.WritePropertyName(PropName_agc);
            IReadOnlyDictionaryStringAgcReadingSerializeHandler(writer, agc);
        }

        // EventId and Timestamp are value types, so they are always written, and they come last,
        // after the optional properties.
        writer.WriteString(PropName_eventId, value.EventId);
        writer.WriteString(PropName_timestamp, value.Timestamp);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes six members that are set through an object initializer rather than passed to a
    /// constructor, which is what IsMemberInitializer marks. Position is the index of each value in
    /// the creator's argument array. Of the six, only Agc is flagged as nullable.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LevelUpdateEventCtorParamInit()
    {
        return new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
                new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Levels",
                    ParameterType = typeof(System.Collections.Generic.IReadOnlyDictionary<string, OBMENIA.Core.Events.AudioLevel>),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "ZoneLevels",
                    ParameterType = typeof(System.Collections.Generic.IReadOnlyDictionary<string, OBMENIA.Core.Events.AudioLevel>),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Positions",
                    ParameterType = typeof(System.Collections.Generic.IReadOnlyDictionary<string, double>),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Agc",
                    ParameterType = typeof(System.Collections.Generic.IReadOnlyDictionary<string, OBMENIA.Core.Events.AgcReading>),
                    Position = 3,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "EventId",
                    ParameterType = typeof(System.Guid),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Timestamp",
                    ParameterType = typeof(System.DateTime),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true
                }
            };
    }

    public JsonTypeInfo<Events.LibraryScanCompletedEvent> LibraryScanCompletedEvent
    {
        // The first read resolves the type info through Options and stores it in the backing
        // field. Later reads return the cached instance without another lookup.
        get => _LibraryScanCompletedEvent ??= (JsonTypeInfo<Events.LibraryScanCompletedEvent>)Options.GetTypeInfo(typeof(Events.LibraryScanCompletedEvent));
    }

    private JsonTypeInfo<Events.LibraryScanCompletedEvent> Create_LibraryScanCompletedEvent(JsonSerializerOptions options)
    {
        // When the options supply a converter for this type, the info obtained from it is kept,
        // and the object metadata below is not built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Events.LibraryScanCompletedEvent>(options, out JsonTypeInfo<Events.LibraryScanCompletedEvent> typeInfo))
        {
            // ObjectCreator is null, so instances are built only through the parameterized
            // creator, which casts args[0] through args[12] into the thirteen properties. These
            // indices must match the positions declared in LibraryScanCompletedEventCtorParamInit,
            // or values land in the wrong property or fail the cast.
            JsonObjectInfoValues<Events.LibraryScanCompletedEvent> objectInfo = new JsonObjectInfoValues<Events.LibraryScanCompletedEvent>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = args => new Events.LibraryScanCompletedEvent
                {
                    ScanId = (System.Guid)args[0],
                    FolderId = (System.Nullable<System.Guid>)args[1],
                    FolderPath = (string)args[2],
                    ScannedFiles = (int)args[3],
                    NewFiles = (int)args[4],
                    UpdatedFiles = (int)args[5],
                    RemovedFiles = (int)args[6],
                    Cancelled = (bool)args[7],
                    Failed = (bool)args[8],
                    ErrorMessage = (string)args[9],
                    Duration = (System.TimeSpan)args[10],
                    EventId = (System.Guid)args[11],
                    Timestamp = (System.DateTime)args[12]
                },
                PropertyMetadataInitializer = _ => LibraryScanCompletedEventPropInit(options),
                ConstructorParameterMetadataInitializer = LibraryScanCompletedEventCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(Events.LibraryScanCompletedEvent).GetConstructor(bindingAttr: System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, types: System.Array.Empty<System.Type>(), modifiers: null),
                SerializeHandler = LibraryScanCompletedEventSerializeHandler
            };
            // The collected values are turned into the JsonTypeInfo here.
            typeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<Events.LibraryScanCompletedEvent>(options, objectInfo);
            typeInfo.NumberHandling = default;
        }
        // Both branches, converter-backed or built here, record this context as the resolver the
        // info came from.
        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
}
