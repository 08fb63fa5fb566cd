/*
 * Registers with System.Text.Json the types the application reads or writes as JSON: domain
 * entities, value objects, enums, events and their lists, dictionaries and arrays. For each of
 * them it supplies a contract that the serializer uses in place of runtime reflection. The options
 * attribute sets the output form for all of them: indented text, camelCase property names, and
 * properties holding null left out on write. For EqPreset the whole path is shown. A public
 * property caches the contract after first asking Options.GetTypeInfo, Create_EqPreset builds
 * object metadata from constructor and property descriptions, and EqPresetSerializeHandler writes
 * the object straight to a Utf8JsonWriter.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Core.Serialization;

/// <summary>
/// Contains JSON serialization metadata with source generation enabled.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Device))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.InputDevice))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Zone))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.ZoneDefinition))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Player))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Playlist))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Track))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.ScheduledTask))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Workspace))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.WindowState))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.UiState))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, string>))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.AppSettings))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<string>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.AudioFormat))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.Duration))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.Level))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.Frequency))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.EqualizerSettings))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.CompressorSettings))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.StreamZoneSettings))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.PlaybackState))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.StopReason))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.PlaybackMode))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.SourceType))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState?))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.AirPlaySessionState))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.AirPlaySessionState?))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.TriggerType))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.ActionType))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.UserRole))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.VolumeScale))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.ZoneKind))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.StreamCodec))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.StreamState))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.Prayer))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.AsrMethod))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.HighLatitudeRule))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.AirAlertBecomes))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.DomainEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.PlayerStateChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.PlayerFailoverChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.ProcessAttachmentChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.AirPlaySessionChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.SoundMachineSessionChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.SoundMachineSessionState))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.SoundMachineSourceKind))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.PlayerVolumeChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.ZoneVolumeChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.RoutingChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.DuckingChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LevelUpdateEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.AudioLevel))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.AgcReading))]
[JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::OBMENIA.Core.Events.AgcReading>))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, global::OBMENIA.Core.Events.AudioLevel>))]
[JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::OBMENIA.Core.Events.AudioLevel>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Device>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.InputDevice>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Zone>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.ZoneDefinition[]))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.ZoneDefinition>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Player>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Playlist>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Track>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, global::System.Collections.Generic.HashSet<global::System.Guid>>))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, (float Left, float Right)>))]
[JsonSerializable(typeof(global::System.Collections.Generic.HashSet<global::System.Guid>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.WorkspaceInfo))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.RestoreMismatchInfo))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.MissingZoneInfo))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Abstractions.MissingZoneInfo>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.MissingInputDeviceInfo))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Abstractions.MissingInputDeviceInfo>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Jingle))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Jingle>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.JingleTargetType))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.JingleStateChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.TtsProviderType))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsVoice))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsVoice[]))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.ValueObjects.TtsVoice>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisResult))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.EqPreset))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.EqPreset>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.CompressorPreset))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.CompressorPreset>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.PresetStore))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.User))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.User>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.WorkspaceAssignment))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.WorkspaceAssignment>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.AuthSession))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.TaskExecutedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.TaskStateChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LibraryUpdatedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LibraryScanProgressEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LibraryScanCompletedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.WorkspaceChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.SettingsChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.StreamZoneStatusChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.InternetStatusChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LicenseStatusChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.UkraineAlarmStatusChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.AudioDeviceAlertEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.PlayerAlertEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.TaskExecutionLog))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.SchedulerStatus))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.MediaFile))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.MediaFile>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.LibraryFolder))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.LibraryFolder>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.LibrarySearchFilter))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.LibrarySortColumn))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::System.Guid>))]
[JsonSerializable(typeof(global::System.DateTimeOffset))]
[JsonSerializable(typeof(global::System.DateTimeOffset?))]
[global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    // Writes a Device as a JSON object directly, property by property, rather than walking
    // property metadata. The order of the calls below is the order of keys in the output.
    // Reference-typed members (Name, ChannelNames, Zones) are left out when null, which keeps the
    // WhenWritingNull rule from the options. Numbers and booleans are always written, even when
    // they hold 0 or false.
    private void DeviceSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Domain.Entities.Device? value)
    {
        // A null Device becomes the JSON literal null rather than an empty object, and the method
        // returns before any property is written.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // Id is a Guid, and WriteString emits it as a quoted string in the usual hyphenated form,
        // so a reader gets a string here, not a number or an object.
        writer.WriteString(PropName_id, value.Id);
        // Name is read once into a local so that the null check and the write see the same value.
        // If Name is null, the "name" key is absent from the output rather than written as null.
        string? valueName = value.Name;
        if (valueName != null)
        {
            writer.WriteString(PropName_name, valueName);
        }
        // NativeId, DeviceNumber and ChannelCount go out as plain JSON numbers, with no option to
        // write numbers as strings. A device with zero channels still gets "channelCount": 0.
        writer.WriteNumber(PropName_nativeId, value.NativeId);
        writer.WriteNumber(PropName_deviceNumber, value.DeviceNumber);
        writer.WriteNumber(PropName_channelCount, value.ChannelCount);
        // The channel name list goes through the list handler of this context, so the nested array
        // is written the same way wherever a List of string appears. A null list drops the key,
        // while an empty list writes [].
        global::System.Collections.Generic.List<string>? valueChannelNames = value.ChannelNames;
        if (valueChannelNames != null)
        {
            writer.WritePropertyName(PropName_channelNames);
            ListStringSerializeHandler(writer, valueChannelNames);
        }
        writer.WriteNumber(PropName_sampleRate, value.SampleRate);
        writer.WriteBoolean(PropName_isDefault, value.IsDefault);
        writer.WriteBoolean(PropName_isInitialized, value.IsInitialized);
        writer.WriteBoolean(PropName_isEnabled, value.IsEnabled);
        writer.WriteBoolean(PropName_isLoopback, value.IsLoopback);
        writer.WriteNumber(PropName_defaultSampleRate, value.DefaultSampleRate);
        writer.WriteNumber(PropName_minBufferLength, value.MinBufferLength);
        writer.WriteNumber(PropName_latency, value.Latency);
        writer.WriteNumber(PropName_dsVersion, value.DSVersion);
        writer.WriteBoolean(PropName_eaxEnabled, value.EAXEnabled);
        writer.WriteBoolean(PropName_isCertified, value.IsCertified);
        writer.WriteBoolean(PropName_supportsDirectSound, value.SupportsDirectSound);
        // The property name is written first, and then DeviceType is handed to JsonSerializer with
        // the DeviceType contract of this context. Whatever converter that contract carries
        // therefore decides how the value appears.
        writer.WritePropertyName(PropName_deviceType);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.DeviceType, DeviceType);
        // Zones uses the same pattern as ChannelNames: each Zone is written by the zone list
        // handler, and a null list leaves out the "zones" key entirely.
        global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Zone>? valueZones = value.Zones;
        if (valueZones != null)
        {
            writer.WritePropertyName(PropName_zones);
            ListZoneSerializeHandler(writer, valueZones);
        }
        writer.WriteBoolean(PropName_isFavorite, value.IsFavorite);
        // Closes the object. The caller gets exactly one complete JSON value per call, so calls
        // can be nested inside other handlers, as the zone and list handlers are here.
        writer.WriteEndObject();
    }

    // Describes seven Device members that a parameterized creator fills when reading: Id,
    // NativeId, DeviceNumber, ChannelCount, ChannelNames, SampleRate and Zones, at positions 0 to
    // 6. IsMemberInitializer set to true means each one is assigned in an object initializer
    // rather than passed to a real constructor. Position is the index into the argument array the
    // creator reads, so changing the order here without changing the creator would put values into
    // the wrong members.
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DeviceCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Name holds the member's declared name and is paired with the property of the same
            // name. Under the camelCase policy, the JSON key "id" therefore feeds this slot.
            Name = "Id",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "NativeId",
            ParameterType = typeof(int),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "DeviceNumber",
            ParameterType = typeof(int),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "ChannelCount",
            ParameterType = typeof(int),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "ChannelNames",
            ParameterType = typeof(global::System.Collections.Generic.List<string>),
            Position = 4,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "SampleRate",
            ParameterType = typeof(int),
            Position = 5,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Zones",
            ParameterType = typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Zone>),
            Position = 6,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract for the given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.EqPreset> EqPreset
    {
        // The first read asks Options.GetTypeInfo for the EqPreset contract, which ends up in
        // Create_EqPreset through this resolver, and stores the cast result in _EqPreset. Every
        // later read returns the stored instance without resolving again.
        get => _EqPreset ?? (_EqPreset = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.EqPreset>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Entities.EqPreset)));
    }

    // Builds the EqPreset contract for the given options. If those options carry a custom
    // converter for EqPreset at run time, the contract comes from that converter and none of the
    // metadata below is built. Either way, the result is stamped with this context before it is
    // returned.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.EqPreset> Create_EqPreset(global::System.Text.Json.JsonSerializerOptions options)
    {
        // TryGetTypeInfoForRuntimeCustomConverter returns true when a converter registered on the
        // options claims EqPreset. The block below then runs only when no such converter exists.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Entities.EqPreset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.EqPreset>? jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Domain.Entities.EqPreset>
            {
                // ObjectCreator is null, so there is no path that creates an empty EqPreset and
                // then sets every property. Reading always goes through the parameterized creator,
                // which builds the object with Id = args[0] and leaves Name and Bands to their
                // setters. This matters because the Id setter below throws. The attribute provider
                // only looks up the parameterless instance constructor, public or not, for
                // attribute reading.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Domain.Entities.EqPreset { Id = (global::System.Guid)args[0] },
                PropertyMetadataInitializer = _ => EqPresetPropInit(options),
                ConstructorParameterMetadataInitializer = EqPresetCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.Entities.EqPreset).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = EqPresetSerializeHandler
            };

            // CreateObjectInfo combines the creator delegates, the lazily built property and
            // parameter lists, and SerializeHandler into one contract for these options.
            // SerializeHandler is the direct writer used on the fast path.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Core.Domain.Entities.EqPreset>(options, objectInfo);
            // A null NumberHandling leaves number handling to the options, so EqPreset adds no
            // rule of its own for reading numbers from strings.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set after both branches, so the converter-based contract and the metadata-based one both
        // report this context as their source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    // Returns metadata for the three EqPreset properties, Id, Name and Bands, in that order. The
    // array length of 3 must equal the number of entries filled below, or a slot stays null.
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EqPresetPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            // Describes Id. Its getter reads the Guid, but its setter always throws
            // InvalidOperationException, because Id can only be set while the object is being
            // built. During a read, the "id" value reaches the object through the constructor
            // parameter with the same name. JsonPropertyName is null, so the key comes from the
            // camelCase policy: "Id" becomes "id".
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.Entities.EqPreset),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.Entities.EqPreset)obj).Id,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.Entities.EqPreset).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // CreatePropertyInfo turns the description into a property bound to the options, and with
        // it to their converters and naming policy.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            // Describes Name with an ordinary setter. The null-forgiving operator in the setter
            // does no check at run time; nullability is declared separately just below.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.Entities.EqPreset),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.Entities.EqPreset)obj).Name,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.Entities.EqPreset)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.Entities.EqPreset).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // Marks Name as non-nullable both for reading and for writing. When the options enforce
        // nullable annotations, a null name being written, or a JSON null arriving for "name",
        // raises a JsonException. When they do not, these flags change nothing.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Describes Bands as a float array with a plain setter. No length or range is checked
        // here, so an array of any size, including an empty one, is accepted as it stands.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.Entities.EqPreset),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.Entities.EqPreset)obj).Bands,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.Entities.EqPreset)obj).Bands = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Bands",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.Entities.EqPreset).GetProperty("Bands", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(float[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float[]>(options, info2);
        // Declares Bands non-nullable in both directions, with the same effect as for Name: it
        // matters only when the options enforce nullable annotations.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // The returned order matches the order of the metadata entries, with Id at index 0, Name
        // at 1 and Bands at 2.
        return properties;
    }

    // Writes an EqPreset straight to the writer, using the same rules as the Device handler. A
    // null preset becomes null, Id is always written, and Name and Bands are left out when null. A
    // preset with Id set, Name "Flat" and Bands {0, 0} comes out as an object with "id", then
    // "name": "Flat", then "bands": [0, 0].
    private void EqPresetSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Domain.Entities.EqPreset? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Opens the object. The writes that follow fix the key order id, name, bands.
        writer.WriteStartObject();
        writer.WriteString(PropName_id, value.Id);

        // Name is read once into a local. A null value drops the key even though the metadata
        // declares Name non-nullable, because this writer does not consult those flags.
        string? valueName = value.Name;
        if (valueName != null)
        {
            writer.WriteString(PropName_name, valueName);
        }

        // Bands is read into a local and, when present, written by the float array handler of this
        // context as a JSON array of numbers. An empty array writes [] rather than being dropped.
        float[]? valueBands = value.Bands;
        if (valueBands != null)
        {
            writer.WritePropertyName(PropName_bands);
            SingleArraySerializeHandler(writer, valueBands);
        }

        // Closes the object, so nested use inside a list of presets gets one complete element per
        // call.
        writer.WriteEndObject();
    }

    // Lists Id as the only value the EqPreset creator takes, at position 0, which is the args[0]
    // that Create_EqPreset reads. Name and Bands have no entry here, so they are assigned through
    // their setters after the object is created.
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EqPresetCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // The name "Id" ties this parameter to the Id property, so a JSON "id" value is routed
            // into args[0] instead of to the setter that throws. If "id" is missing, args[0] keeps
            // the default for the type, which for a Guid is all zeros.
            Name = "Id",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract for the given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.InputDevice> InputDevice
    {
        // Uses the same lazy pattern as EqPreset: the InputDevice contract is resolved through
        // Options.GetTypeInfo on first read and then kept in _InputDevice.
        get => _InputDevice ?? (_InputDevice = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.InputDevice>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Entities.InputDevice)));
    }
}
