/*
 * Describes JSON metadata for a serializer context: how AirAlertTriggerConfig is built through its
 * five-argument constructor, how WorkspaceInfo is written to JSON, and which initializer members
 * WorkspaceInfo has for reading. Each typed metadata property hands out a JsonTypeInfo. The
 * WorkspaceInfo writer uses the encoded property names declared next to it. It passes nested
 * WindowState, UiState and RestoreMismatchInfo values to their own serialize handlers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Core.Abstractions;

namespace OBMENIA.Core.Serialization;

public partial class ObmeniaJsonContext : JsonSerializerContext
{
    private JsonTypeInfo<AirAlertTriggerConfig>? _AirAlertTriggerConfig;

    /// <summary>
    /// The first read asks the options to resolve the metadata and caches the cast result in the
    /// field. Later reads return the cached instance.
    /// </summary>
    public JsonTypeInfo<AirAlertTriggerConfig> AirAlertTriggerConfig => _AirAlertTriggerConfig ??= (JsonTypeInfo<AirAlertTriggerConfig>)Options.GetTypeInfo(typeof(AirAlertTriggerConfig));

    private JsonTypeInfo<AirAlertTriggerConfig> Create_AirAlertTriggerConfig(JsonSerializerOptions options)
    {
        // When this helper succeeds, its type info is used as it is and none of the object
        // metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig> objectInfo = new JsonObjectInfoValues<global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig>
            {
                // With a null parameterless creator, instances come only from the constructor
                // delegate. That delegate casts args[0] through args[4] in a fixed order: two
                // string lists, the AirAlertBecomes value, an int and a bool. Argument order must
                // match the constructor parameter metadata, or the casts throw.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = ((object[] args) => new global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig((System.Collections.Generic.IReadOnlyList<string>)args[0], (System.Collections.Generic.IReadOnlyList<string>)args[1], (OBMENIA.Core.Domain.Enums.AirAlertBecomes)args[2], (System.Int32)args[3], (System.Boolean)args[4])),
                PropertyMetadataInitializer = ((JsonSerializerContext _) => AirAlertTriggerConfigPropInit(options)),
                ConstructorParameterMetadataInitializer = AirAlertTriggerConfigCtorParamInit,
                ConstructorAttributeProviderFactory = (() => typeof(global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(System.Collections.Generic.IReadOnlyList<string>), typeof(System.Collections.Generic.IReadOnlyList<string>), typeof(OBMENIA.Core.Domain.Enums.AirAlertBecomes), typeof(System.Int32), typeof(System.Boolean) }, null)),
                SerializeHandler = AirAlertTriggerConfigSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig>(options, objectInfo);
            // A null NumberHandling leaves the type with the number handling set on the options.
            jsonTypeInfo.NumberHandling = null;
        }
        // Runs on both paths, so the returned metadata is always tied to this context as its
        // resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Each name is encoded once and stored in a static field, so the writer does no escaping per
    /// call. The JSON keys are the camelCase forms of the WorkspaceInfo properties.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_name = global::System.Text.Json.JsonEncodedText.Encode("name");
    private static readonly global::System.Text.Json.JsonEncodedText PropName_filePath = global::System.Text.Json.JsonEncodedText.Encode("filePath");
    private static readonly global::System.Text.Json.JsonEncodedText PropName_isDirty = global::System.Text.Json.JsonEncodedText.Encode("isDirty");
    private static readonly global::System.Text.Json.JsonEncodedText PropName_lastSaved = global::System.Text.Json.JsonEncodedText.Encode("lastSaved");
    private static readonly global::System.Text.Json.JsonEncodedText PropName_windowState = global::System.Text.Json.JsonEncodedText.Encode("windowState");
    private static readonly global::System.Text.Json.JsonEncodedText PropName_layoutState = global::System.Text.Json.JsonEncodedText.Encode("layoutState");
    private static readonly global::System.Text.Json.JsonEncodedText PropName_uiState = global::System.Text.Json.JsonEncodedText.Encode("uiState");
    private static readonly global::System.Text.Json.JsonEncodedText PropName_lastRestoreMismatch = global::System.Text.Json.JsonEncodedText.Encode("lastRestoreMismatch");

    /// <summary>
    /// Writes a WorkspaceInfo as one JSON object, or as a JSON null for a null instance. isDirty
    /// and lastSaved are always written. Every other member is left out when it is null, not
    /// written as null. For example, Name "A", FilePath null and IsDirty true produce
    /// {"name":"A","isDirty":true,"lastSaved":"…"} plus any nested states that are present.
    /// </summary>
    private void WorkspaceInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Abstractions.WorkspaceInfo? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        string valueName = value.Name;
        if (valueName != null)
        {
            writer.WriteString(PropName_name, valueName);
        }

        if (value.FilePath is string valueFilePath)
        {
            writer.WriteString(PropName_filePath, valueFilePath);
        }

        writer.WriteBoolean(PropName_isDirty, value.IsDirty);
        // Utf8JsonWriter formats the DateTime as an ISO 8601 string.
        writer.WriteString(PropName_lastSaved, value.LastSaved);
        if (value.WindowState is global::OBMENIA.Core.Domain.Entities.WindowState valueWindowState)
        {
            // The property name has to be written before the nested handler writes the object.
            // Otherwise the writer would be asked for a value with no name inside an object.
            writer.WritePropertyName(PropName_windowState);
            WindowStateSerializeHandler(writer, valueWindowState);
        }

        if (value.LayoutState is string valueLayoutState)
        {
            writer.WriteString(PropName_layoutState, valueLayoutState);
        }

        if (value.UiState is global::OBMENIA.Core.Domain.Entities.UiState valueUiState)
        {
            writer.WritePropertyName(PropName_uiState);
            UiStateSerializeHandler(writer, valueUiState);
        }

        if (value.LastRestoreMismatch is global::OBMENIA.Core.Abstractions.RestoreMismatchInfo valueLastRestoreMismatch)
        {
            writer.WritePropertyName(PropName_lastRestoreMismatch);
            RestoreMismatchInfoSerializeHandler(writer, valueLastRestoreMismatch);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Gives the eight WorkspaceInfo members, positions 0 through 7, that are set as member
    /// initializers during deserialization. Only FilePath, WindowState, LayoutState, UiState and
    /// LastRestoreMismatch are marked nullable. Each Name must equal the property name for the
    /// member to bind.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WorkspaceInfoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "FilePath",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "IsDirty",
            ParameterType = typeof(bool),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "LastSaved",
            ParameterType = typeof(global::System.DateTime),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "WindowState",
            ParameterType = typeof(global::OBMENIA.Core.Domain.Entities.WindowState),
            Position = 4,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "LayoutState",
            ParameterType = typeof(string),
            Position = 5,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "UiState",
            ParameterType = typeof(global::OBMENIA.Core.Domain.Entities.UiState),
            Position = 6,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "LastRestoreMismatch",
            ParameterType = typeof(global::OBMENIA.Core.Abstractions.RestoreMismatchInfo),
            Position = 7,
            IsNullable = true,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// Get-only typed metadata. A caller can pass one of these to JsonSerializer to work with that
    /// type through this context.
    /// </summary>
    public JsonTypeInfo<global::OBMENIA.Core.Abstractions.RestoreMismatchInfo> RestoreMismatchInfo { get; }

    public JsonTypeInfo<global::OBMENIA.Core.Abstractions.WorkspaceInfo> WorkspaceInfo { get; }

    public JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.UiState> UiState { get; }

    public JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.WindowState> WindowState { get; }

    public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.AirAlertBecomes> AirAlertBecomes { get; }

    /// <summary>
    /// Inside this class, names such as DateTime, UiState and WindowState refer to these
    /// properties. That is why type references elsewhere in the class use global:: qualified names.
    /// </summary>
    public JsonTypeInfo<global::System.DateTime> DateTime { get; }
}
