/*
 * Supplies System.Text.Json metadata for a settings wrapper, app settings, radio stations and the
 * primitive, list and dictionary types they hold. A request for a type's metadata enters the
 * explicit resolver method, which matches the type against a fixed list and calls that type's
 * Create method with the caller's options. Each Create method first lets any converter registered
 * in those options take over. Only when none matches does it build default value, list or
 * dictionary metadata. Collection metadata carries a write handler that emits JSON directly
 * through a Utf8JsonWriter, and the station list passes each element to the station writer. The
 * public properties cache metadata per context instance after fetching it through Options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// JSON context for serialization of UserSettingsWrapper and related types.
/// </summary>
public partial class UserSettingsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Base options with indented output. GeneratedSerializerOptions returns this same object,
    /// while Default is built from a copy made by the JsonSerializerOptions copy constructor, so
    /// later edits to this object reach GeneratedSerializerOptions but not Default's options.
    /// </summary>
    private static readonly JsonSerializerOptions s_defaultOptions = new() { WriteIndented = true };

    /// <summary>
    /// Gets the default JSON serializer context configured for indented output.
    /// </summary>
    public static UserSettingsJsonContext Default { get; } = new(new JsonSerializerOptions(s_defaultOptions));
    /// <summary>
    /// Property names are encoded once with JsonEncodedText, so a writer can emit them without
    /// escaping the text on each call. Each encoded text matches its JSON key exactly, including
    /// case, so renaming a key changes the stored file format.
    /// </summary>
    private static readonly JsonEncodedText PropName_AppSettings = JsonEncodedText.Encode("AppSettings");
    private static readonly JsonEncodedText PropName_SampleRate = JsonEncodedText.Encode("SampleRate");
    private static readonly JsonEncodedText PropName_DefaultOutputType = JsonEncodedText.Encode("DefaultOutputType");
    private static readonly JsonEncodedText PropName_ExcludedOutputDevices = JsonEncodedText.Encode("ExcludedOutputDevices");
    private static readonly JsonEncodedText PropName_DeviceStereoLayout = JsonEncodedText.Encode("DeviceStereoLayout");
    private static readonly JsonEncodedText PropName_FirstRunCompleted = JsonEncodedText.Encode("FirstRunCompleted");
    private static readonly JsonEncodedText PropName_UsageDataConsent = JsonEncodedText.Encode("UsageDataConsent");
    private static readonly JsonEncodedText PropName_StrictZoneChannels = JsonEncodedText.Encode("StrictZoneChannels");
    private static readonly JsonEncodedText PropName_AutoRecoverOutputDevices = JsonEncodedText.Encode("AutoRecoverOutputDevices");
    private static readonly JsonEncodedText PropName_AutoRestartSoundMachinePlayers = JsonEncodedText.Encode("AutoRestartSoundMachinePlayers");
    private static readonly JsonEncodedText PropName_WasapiInputBufferMs = JsonEncodedText.Encode("WasapiInputBufferMs");
    private static readonly JsonEncodedText PropName_WasapiInputMode = JsonEncodedText.Encode("WasapiInputMode");
    private static readonly JsonEncodedText PropName_WasapiOutputMode = JsonEncodedText.Encode("WasapiOutputMode");
    private static readonly JsonEncodedText PropName_WasapiOutputBufferMs = JsonEncodedText.Encode("WasapiOutputBufferMs");
    private static readonly JsonEncodedText PropName_EnablePerDeviceOutputMode = JsonEncodedText.Encode("EnablePerDeviceOutputMode");
    private static readonly JsonEncodedText PropName_DeviceOutputModeOverrides = JsonEncodedText.Encode("DeviceOutputModeOverrides");
    private static readonly JsonEncodedText PropName_DefaultCrossfadeDuration = JsonEncodedText.Encode("DefaultCrossfadeDuration");
    private static readonly JsonEncodedText PropName_ApiPort = JsonEncodedText.Encode("ApiPort");
    private static readonly JsonEncodedText PropName_UiPort = JsonEncodedText.Encode("UiPort");
    private static readonly JsonEncodedText PropName_InstanceId = JsonEncodedText.Encode("InstanceId");
    private static readonly JsonEncodedText PropName_InstanceName = JsonEncodedText.Encode("InstanceName");
    private static readonly JsonEncodedText PropName_DiscoveryPort = JsonEncodedText.Encode("DiscoveryPort");
    private static readonly JsonEncodedText PropName_RestoreWorkspaceOnStartup = JsonEncodedText.Encode("RestoreWorkspaceOnStartup");
    private static readonly JsonEncodedText PropName_AutoSaveIntervalMinutes = JsonEncodedText.Encode("AutoSaveIntervalMinutes");
    private static readonly JsonEncodedText PropName_SaveWorkspaceOnExit = JsonEncodedText.Encode("SaveWorkspaceOnExit");
    private static readonly JsonEncodedText PropName_LaunchOnStartup = JsonEncodedText.Encode("LaunchOnStartup");
    private static readonly JsonEncodedText PropName_Language = JsonEncodedText.Encode("Language");
    private static readonly JsonEncodedText PropName_LogLevel = JsonEncodedText.Encode("LogLevel");
    private static readonly JsonEncodedText PropName_MaxLogFileSizeMb = JsonEncodedText.Encode("MaxLogFileSizeMb");
    private static readonly JsonEncodedText PropName_VolumeScale = JsonEncodedText.Encode("VolumeScale");
    private static readonly JsonEncodedText PropName_NetworkTimeoutMs = JsonEncodedText.Encode("NetworkTimeoutMs");
    private static readonly JsonEncodedText PropName_NetworkBufferMs = JsonEncodedText.Encode("NetworkBufferMs");
    private static readonly JsonEncodedText PropName_NetworkPreBufferPercent = JsonEncodedText.Encode("NetworkPreBufferPercent");
    private static readonly JsonEncodedText PropName_NetworkPlaylistMode = JsonEncodedText.Encode("NetworkPlaylistMode");
    private static readonly JsonEncodedText PropName_NetworkUserAgent = JsonEncodedText.Encode("NetworkUserAgent");
    private static readonly JsonEncodedText PropName_LastUsedDirectory = JsonEncodedText.Encode("LastUsedDirectory");
    private static readonly JsonEncodedText PropName_LastWorkspacePath = JsonEncodedText.Encode("LastWorkspacePath");
    private static readonly JsonEncodedText PropName_AuthEnabled = JsonEncodedText.Encode("AuthEnabled");
    private static readonly JsonEncodedText PropName_ExposeToLocalNetwork = JsonEncodedText.Encode("ExposeToLocalNetwork");
    private static readonly JsonEncodedText PropName_ShowStreamUrlToggle = JsonEncodedText.Encode("ShowStreamUrlToggle");
    private static readonly JsonEncodedText PropName_HideAllStreamUrls = JsonEncodedText.Encode("HideAllStreamUrls");
    private static readonly JsonEncodedText PropName_StreamStallSkipEnabled = JsonEncodedText.Encode("StreamStallSkipEnabled");
    private static readonly JsonEncodedText PropName_StreamStallSkipSeconds = JsonEncodedText.Encode("StreamStallSkipSeconds");
    private static readonly JsonEncodedText PropName_StreamAutoAdvanceTimeoutMs = JsonEncodedText.Encode("StreamAutoAdvanceTimeoutMs");
    private static readonly JsonEncodedText PropName_StreamHealthRetryIntervalSeconds = JsonEncodedText.Encode("StreamHealthRetryIntervalSeconds");
    private static readonly JsonEncodedText PropName_RadioFavorites = JsonEncodedText.Encode("RadioFavorites");
    private static readonly JsonEncodedText PropName_VenueLatitude = JsonEncodedText.Encode("VenueLatitude");
    private static readonly JsonEncodedText PropName_VenueLongitude = JsonEncodedText.Encode("VenueLongitude");
    private static readonly JsonEncodedText PropName_PrayerMethod = JsonEncodedText.Encode("PrayerMethod");
    private static readonly JsonEncodedText PropName_AsrMethod = JsonEncodedText.Encode("AsrMethod");
    private static readonly JsonEncodedText PropName_HighLatitudeRule = JsonEncodedText.Encode("HighLatitudeRule");
    private static readonly JsonEncodedText PropName_TtsMaxChars = JsonEncodedText.Encode("TtsMaxChars");
    private static readonly JsonEncodedText PropName_AirPlayRtspPortStart = JsonEncodedText.Encode("AirPlayRtspPortStart");
    private static readonly JsonEncodedText PropName_AirPlayRtspPortCount = JsonEncodedText.Encode("AirPlayRtspPortCount");
    private static readonly JsonEncodedText PropName_AirPlayUdpPortStart = JsonEncodedText.Encode("AirPlayUdpPortStart");
    private static readonly JsonEncodedText PropName_AirPlayUdpPortCount = JsonEncodedText.Encode("AirPlayUdpPortCount");
    private static readonly JsonEncodedText PropName_Name = JsonEncodedText.Encode("Name");
    private static readonly JsonEncodedText PropName_Url = JsonEncodedText.Encode("Url");
    private static readonly JsonEncodedText PropName_Country = JsonEncodedText.Encode("Country");
    private static readonly JsonEncodedText PropName_Tag = JsonEncodedText.Encode("Tag");
    private static readonly JsonEncodedText PropName_Favicon = JsonEncodedText.Encode("Favicon");
    private static readonly JsonEncodedText PropName_Bitrate = JsonEncodedText.Encode("Bitrate");
    private static readonly JsonEncodedText PropName_Codes = JsonEncodedText.Encode("Codes");

    /// <summary>
    /// Initializes a new instance with default options.
    /// </summary>
    public UserSettingsJsonContext()
        : base(null)
    {
    }

    /// <summary>
    /// Initializes a new instance with custom options.
    /// </summary>
    /// <param name="options">Custom JSON serializer options.</param>
    public UserSettingsJsonContext(JsonSerializerOptions options)
        : base(options)
    {
    }

    /// <inheritdoc />
    protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

    /// <summary>
    /// Gives a converter registered in the caller's options priority over built-in metadata. If one
    /// handles TJsonMetadataType, it is wrapped as value metadata and the method returns true.
    /// Otherwise the method returns false, which every Create method treats as the signal to build
    /// its own default metadata.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            // Value metadata treats the whole type as opaque to the converter, so no list or
            // dictionary handling is added on top of it.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        // null! only satisfies the out parameter; callers read it only when the method returned
        // true.
        jsonTypeInfo = null!;
        return false;
    }

    /// <summary>
    /// Scans options.Converters in registration order and returns the first converter whose
    /// CanConvert accepts the type. If two converters both accept List&lt;string&gt;, the earlier
    /// one wins. Null entries are skipped, and when nothing matches the result is null.
    /// </summary>
    private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            JsonConverter? converter = options.Converters[i];
            if (converter != null && converter.CanConvert(type))
            {
                // CanConvert was checked one line earlier, so the expansion skips checking it
                // again.
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a matching converter into one that is bound to the concrete type. A plain converter is
    /// returned unchanged. A factory is asked for the real converter, which must be neither null
    /// nor another factory, because metadata can only wrap a concrete converter.
    /// </summary>
    private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
    {
        // This check runs only when the caller has not already confirmed that the converter fits
        // the type.
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is JsonConverterFactory factory)
        {
            // The factory receives the same options, so any converter it creates sees the same
            // converter list and settings.
            converter = factory.CreateConverter(type, options);
            if (converter is null || converter is JsonConverterFactory)
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        return converter;
    }

    /// <inheritdoc />
    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        // Asks the options bound to this context, which consult their resolver. If no resolver
        // supplies metadata for the type, info stays null and the method returns null.
        Options.TryGetTypeInfo(type, out JsonTypeInfo? info);
        return info;
    }

    /// <summary>
    /// Compares the requested type with exact equality against each supported type and dispatches
    /// to its Create method. It uses the options passed in by the caller, not this context's own
    /// Options. Subclasses and unlisted types, such as long or int?, match no branch.
    /// </summary>
    JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }

        if (type == typeof(bool?))
        {
            return Create_NullableBoolean(options);
        }

        if (type == typeof(double))
        {
            return Create_Double(options);
        }

        if (type == typeof(double?))
        {
            return Create_NullableDouble(options);
        }

        if (type == typeof(float))
        {
            return Create_Single(options);
        }

        if (type == typeof(UserSettingsWrapper))
        {
            return Create_UserSettingsWrapper(options);
        }

        if (type == typeof(AppSettings))
        {
            return Create_AppSettings(options);
        }

        if (type == typeof(RadioStation))
        {
            return Create_RadioStation(options);
        }

        if (type == typeof(AsrMethod))
        {
            return Create_AsrMethod(options);
        }

        if (type == typeof(HighLatitudeRule))
        {
            return Create_HighLatitudeRule(options);
        }

        if (type == typeof(PrayerCalculationMethod))
        {
            return Create_PrayerCalculationMethod(options);
        }

        if (type == typeof(VolumeScale))
        {
            return Create_VolumeScale(options);
        }

        if (type == typeof(Dictionary<string, bool>))
        {
            return Create_DictionaryStringBoolean(options);
        }

        if (type == typeof(Dictionary<string, string>))
        {
            return Create_DictionaryStringString(options);
        }

        if (type == typeof(List<RadioStation>))
        {
            return Create_ListRadioStation(options);
        }

        if (type == typeof(List<string>))
        {
            return Create_ListString(options);
        }

        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }

        // Null tells the caller that this context has no metadata for the type.
        return null;
    }
    /// <summary>
    /// Builds metadata for string-keyed boolean maps unless a registered converter handles that
    /// type. ObjectCreator lets reading start from an empty dictionary, and SerializeHandler gives
    /// a direct write path.
    /// </summary>
    private JsonTypeInfo<Dictionary<string, bool>> Create_DictionaryStringBoolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Dictionary<string, bool>>(options, out JsonTypeInfo<Dictionary<string, bool>> info))
        {
            JsonCollectionInfoValues<Dictionary<string, bool>> objectInfo = new JsonCollectionInfoValues<Dictionary<string, bool>>
            {
                ObjectCreator = () => new Dictionary<string, bool>(),
                SerializeHandler = DictionaryStringBooleanSerializeHandler
            };
            info = JsonMetadataServices.CreateDictionaryInfo<Dictionary<string, bool>, string, bool>(options, objectInfo);
            // The default value is strict number handling, so numbers are neither read from nor
            // written as JSON strings.
            info.NumberHandling = default;
        }
        // Runs on both paths, including converter-backed metadata, and records this context as the
        // source of the returned info.
        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Writes the map as one JSON object with a boolean property per entry, in the dictionary's
    /// enumeration order. A map holding key a set to true and key b set to false becomes {"a":
    /// true, "b": false}. A null map becomes the literal null.
    /// </summary>
    private void DictionaryStringBooleanSerializeHandler(Utf8JsonWriter writer, Dictionary<string, bool>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        foreach (var kvp in value)
        {
            writer.WriteBoolean(kvp.Key, kvp.Value);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Gets JSON serialization metadata for <see cref="Dictionary{TKey, TValue}"/> values keyed by <see cref="string"/> values.
    /// </summary>
    public JsonTypeInfo<Dictionary<string, string>> DictionaryStringString
    {
        // The first read stores the fetched metadata, and later reads return the stored value. The
        // cast holds because Create_DictionaryStringString, or the converter path, returns
        // metadata typed for exactly this dictionary type. The read is not synchronized, so
        // concurrent first reads may each fetch the metadata before one of them stores it.
        get => _DictionaryStringString ?? (_DictionaryStringString = (JsonTypeInfo<Dictionary<string, string>>)Options.GetTypeInfo(typeof(Dictionary<string, string>)));
    }

    private JsonTypeInfo<Dictionary<string, string>> Create_DictionaryStringString(JsonSerializerOptions options)
    {
        // Same pattern as the boolean map: a registered converter for this dictionary type
        // replaces the generic metadata entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Dictionary<string, string>>(options, out JsonTypeInfo<Dictionary<string, string>> info))
        {
            JsonCollectionInfoValues<Dictionary<string, string>> objectInfo = new JsonCollectionInfoValues<Dictionary<string, string>>
            {
                ObjectCreator = () => new Dictionary<string, string>(),
                SerializeHandler = DictionaryStringStringSerializeHandler
            };
            // Dictionary metadata is given the key and value types separately, and the serializer
            // uses it when reading and writing without the handler.
            info = JsonMetadataServices.CreateDictionaryInfo<Dictionary<string, string>, string, string>(options, objectInfo);
            info.NumberHandling = default;
        }
        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Emits one string property per entry. A null value is written as JSON null, and the writer
    /// escapes keys as needed.
    /// </summary>
    private void DictionaryStringStringSerializeHandler(Utf8JsonWriter writer, Dictionary<string, string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        foreach (var kvp in value)
        {
            writer.WriteString(kvp.Key, kvp.Value);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Gets JSON serialization metadata for <see cref="List{RadioStation}"/> values.
    /// </summary>
    public JsonTypeInfo<List<RadioStation>> ListRadioStation
    {
        // Cached like the other properties; the cast relies on Create_ListRadioStation returning
        // metadata for exactly List<RadioStation>.
        get => _ListRadioStation ?? (_ListRadioStation = (JsonTypeInfo<List<RadioStation>>)Options.GetTypeInfo(typeof(List<RadioStation>)));
    }

    /// <summary>
    /// Builds list metadata for radio stations. Element metadata for RadioStation is resolved
    /// separately through its own Create method whenever the serializer needs it.
    /// </summary>
    private JsonTypeInfo<List<RadioStation>> Create_ListRadioStation(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<RadioStation>>(options, out JsonTypeInfo<List<RadioStation>> info))
        {
            JsonCollectionInfoValues<List<RadioStation>> objectInfo = new JsonCollectionInfoValues<List<RadioStation>>
            {
                ObjectCreator = () => new List<RadioStation>(),
                SerializeHandler = ListRadioStationSerializeHandler
            };
            // List metadata lets reading append each parsed station to the list made by
            // ObjectCreator.
            info = JsonMetadataServices.CreateListInfo<List<RadioStation>, RadioStation>(options, objectInfo);
            info.NumberHandling = default;
        }
        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Writes a JSON array and hands each element to the station writer, so nested objects follow
    /// the same direct write path. A list of three stations produces an array of three objects, and
    /// an empty list produces [].
    /// </summary>
    private void ListRadioStationSerializeHandler(Utf8JsonWriter writer, List<RadioStation>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // An indexed loop over List<T> walks the elements in list order without creating an
        // enumerator.
        for (int i = 0; i < value.Count; i++)
        {
            RadioStationSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Gets JSON serialization metadata for <see cref="List{String}"/> values.
    /// </summary>
    public JsonTypeInfo<List<string>> ListString
    {
        // Cached on first read, the same way as the other metadata properties.
        get => _ListString ?? (_ListString = (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>)));
    }

    /// <summary>
    /// Builds metadata for string lists, falling back to a registered converter first when one
    /// exists.
    /// </summary>
    private JsonTypeInfo<List<string>> Create_ListString(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<string>>(options, out JsonTypeInfo<List<string>> info))
        {
            JsonCollectionInfoValues<List<string>> objectInfo = new JsonCollectionInfoValues<List<string>>
            {
                ObjectCreator = () => new List<string>(),
                SerializeHandler = ListStringSerializeHandler
            };
            info = JsonMetadataServices.CreateListInfo<List<string>, string>(options, objectInfo);
            info.NumberHandling = default;
        }
        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// A null list becomes the literal null; an empty list becomes [].
    /// </summary>
    private void ListStringSerializeHandler(Utf8JsonWriter writer, List<string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            // A null element is written as the JSON literal null, so a list holding "a" and null
            // becomes ["a", null] with two entries.
            writer.WriteStringValue((value[i]));
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Gets JSON serialization metadata for <see cref="int"/> values.
    /// </summary>
    public JsonTypeInfo<int> Int32
    {
        // Scalar metadata is fetched and cached the same way as the collection properties.
        get => _Int32 ?? (_Int32 = (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
    }

    private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
    {
        // Even a primitive goes through the converter check. A custom int converter in the
        // options, for example one that writes numbers as strings, replaces the built-in
        // Int32Converter for every int property that resolves through this method.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Int32>(options, out JsonTypeInfo<global::System.Int32> info))
        {
            // The built-in converter reads and writes plain JSON numbers and rejects values
            // outside the Int32 range when reading.
            info = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
        }
        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Gets JSON serialization metadata for <see cref="string"/> values.
    /// </summary>
    public JsonTypeInfo<string> String
    {
        get => _String ?? (_String = (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
    }

    private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
    {
        // A registered string converter takes precedence here too, so it would affect every string
        // value that resolves through this method.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.String>(options, out JsonTypeInfo<global::System.String> info))
        {
            // Without a registered override, strings use the built-in converter, which writes null
            // as the JSON literal null.
            info = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
        }
        info.OriginatingResolver = this;
        return info;
    }
}
