/*
 * Turns scan events into JSON and describes how to rebuild them. The handler for
 * LibraryScanCompletedEvent writes one JSON object with a fixed key order, taking key names from
 * the context's PropName_ fields. It sends nested Guid? and TimeSpan values through the context's
 * own NullableGuid and TimeSpan type infos. A parameter table gives each of that event's init
 * members an index in the argument array used during deserialization. The LibraryScanProgressEvent
 * type info is built once from the options and cached, with its object creator reading values from
 * that kind of argument array.
 */
#pragma warning disable CS0618 // Type or member is obsolete (EventId/Timestamp inherited)
#pragma warning disable CS1591

namespace OBMENIA.Core.Serialization;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

public partial class ObmeniaJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Writes keys in the order below. Nullable members are left out rather than written as JSON
    /// null. For example, an event with no FolderId and no ErrorMessage produces an object with no
    /// folderId or errorMessage keys.
    /// </summary>
    private void LibraryScanCompletedEventSerializeHandler(Utf8JsonWriter writer, LibraryScanCompletedEvent? value)
    {
        // A null event becomes the literal null, and the method returns before any object is
        // opened, so the writer never holds an unclosed object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        {
            // EventType is written only when it is non-null, so readers must treat a missing key
            // as null.
            global::System.String? __value_EventType = ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).EventType;
            if (__value_EventType != null)
            {
                writer.WriteString(PropName_eventType, __value_EventType);
            }
        }

        // ScanId is a non-nullable Guid, so it is always written.
        writer.WriteString(PropName_scanId, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).ScanId);
        {


            global::System.Guid ? __value_FolderId = ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).FolderId;
            {
                // When FolderId has no value, both the key and the value are skipped. When it has
                // a value, the key is written first and the NullableGuid type info writes only the
                // value.
                if (__value_FolderId.HasValue)
                {
                    writer.WritePropertyName(PropName_folderId);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_FolderId, this.NullableGuid);
                }
            }

        }

        {
            global::System.String? __value_FolderPath = ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).FolderPath;
            if (__value_FolderPath != null)
            {
                writer.WriteString(PropName_folderPath, __value_FolderPath);
            }
        }

        // The counts and flags are written unconditionally, so a scan that removed nothing still
        // emits "removedFiles":0, and both booleans appear even when false.
        writer.WriteNumber(PropName_scannedFiles, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).ScannedFiles);
        writer.WriteNumber(PropName_newFiles, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).NewFiles);
        writer.WriteNumber(PropName_updatedFiles, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).UpdatedFiles);
        writer.WriteNumber(PropName_removedFiles, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).RemovedFiles);
        writer.WriteBoolean(PropName_cancelled, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).Cancelled);
        writer.WriteBoolean(PropName_failed, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).Failed);
        {
            // ErrorMessage follows the same rule as EventType: it is omitted when null.
            global::System.String? __value_ErrorMessage = ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).ErrorMessage;
            if (__value_ErrorMessage != null)
            {
                writer.WriteString(PropName_errorMessage, __value_ErrorMessage);
            }
        }

        // The property name must be written before Serialize is called, because Serialize with the
        // TimeSpan type info emits only a value.
        writer.WritePropertyName(PropName_duration);
        global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).Duration, this.TimeSpan);
        // EventId and Timestamp are written last, after the event's own members.
        writer.WriteString(PropName_eventId, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).EventId);
        writer.WriteString(PropName_timestamp, ((global::OBMENIA.Core.Events.LibraryScanCompletedEvent)value).Timestamp);
        // Closes the object opened before the first property, keeping the writer's nesting
        // balanced.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists the 13 members a reader can supply. Position is the index into the argument array, for
    /// example ErrorMessage at 9 and Timestamp at 12. IsMemberInitializer marks each one as set
    /// through an object initializer, not through a constructor argument. IsNullable is true only
    /// for the Guid? and string members.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LibraryScanCompletedEventCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "ScanId",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "FolderId",
            ParameterType = typeof(global::System.Guid?),
            Position = 1,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "FolderPath",
            ParameterType = typeof(global::System.String),
            Position = 2,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "ScannedFiles",
            ParameterType = typeof(global::System.Int32),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "NewFiles",
            ParameterType = typeof(global::System.Int32),
            Position = 4,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "UpdatedFiles",
            ParameterType = typeof(global::System.Int32),
            Position = 5,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "RemovedFiles",
            ParameterType = typeof(global::System.Int32),
            Position = 6,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Cancelled",
            ParameterType = typeof(global::System.Boolean),
            Position = 7,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Failed",
            ParameterType = typeof(global::System.Boolean),
            Position = 8,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "ErrorMessage",
            ParameterType = typeof(global::System.String),
            Position = 9,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Duration",
            ParameterType = typeof(global::System.TimeSpan),
            Position = 10,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "EventId",
            ParameterType = typeof(global::System.Guid),
            Position = 11,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Timestamp",
            ParameterType = typeof(global::System.DateTime),
            Position = 12,
            IsNullable = false,
            IsMemberInitializer = true
        }
    };

    /// <summary>
    /// Lazily caches the type info. The first read asks Options to resolve it, and later reads
    /// return the stored field without resolving again.
    /// </summary>
    public JsonTypeInfo<LibraryScanProgressEvent> LibraryScanProgressEvent => _LibraryScanProgressEvent ??= (JsonTypeInfo<LibraryScanProgressEvent>)Options.GetTypeInfo(typeof(LibraryScanProgressEvent));
    /// <summary>
    /// Builds object metadata for the progress event from the given options.
    /// </summary>
    private JsonTypeInfo<LibraryScanProgressEvent> Create_LibraryScanProgressEvent(JsonSerializerOptions options)
    {
        // If the options supply a runtime custom converter for this type, its type info is used
        // and the object metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<LibraryScanProgressEvent>(options, out JsonTypeInfo<LibraryScanProgressEvent> jsonTypeInfo))
        {
            JsonObjectInfoValues<LibraryScanProgressEvent> objectInfo = new JsonObjectInfoValues<LibraryScanProgressEvent>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Events.LibraryScanProgressEvent()
                {
                    // Each value is unboxed or cast to its member type: value types become Guid,
                    // int or DateTime, and nullable ones become Guid? or string?.
                    ScanId = (global::System.Guid)args[0]!,
                    FolderId = (global::System.Guid?)args[1],
                    FolderPath = (string?)args[2],
                    ScannedFiles = (int)args[3]!,
                    TotalFiles = (int)args[4]!,
                    NewFiles = (int)args[5]!,
                    UpdatedFiles = (int)args[6]!,
                    CurrentFile = (string)args[7]!,
                    EventId = (global::System.Guid)args[8]!,
                    Timestamp = (global::System.DateTime)args[9]!
                },
                PropertyMetadataInitializer = _ => LibraryScanProgressEventPropInit(options),
                ConstructorParameterMetadataInitializer = LibraryScanProgressEventCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Events.LibraryScanProgressEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = LibraryScanProgressEventSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // With NumberHandling left null, the options' number handling setting applies.
            jsonTypeInfo.NumberHandling = null;
        }

        // Runs on both paths, so a type info taken from a custom converter is still attributed to
        // this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
