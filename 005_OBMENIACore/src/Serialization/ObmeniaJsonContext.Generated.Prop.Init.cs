/*
 * Supplies System.Text.Json with ready-made property metadata for AgcSettings, so the serializer
 * reads and writes its eight properties through direct getter and setter delegates.
 * AgcSettingsPropInit fills an array slot by slot. For each property it describes the type,
 * accessors and naming in a JsonPropertyInfoValues record, then turns that record into a
 * JsonPropertyInfo bound to the supplied options. The only reflection is the attribute lookup,
 * which is held back inside a factory delegate. The entries share no state beyond the options
 * object passed in.
 */
namespace OBMENIA.Core.Serialization;

using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Globalization;
using global::System.Reflection;
using global::System.Runtime.CompilerServices;
using global::System.Text.Encodings.Web;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;

public partial class ObmeniaJsonContext
{
    /// <summary>
    /// Each call builds fresh JsonPropertyInfo objects against the given options, so the returned
    /// metadata belongs to that one options instance and follows its settings.
    /// </summary>
    private static JsonPropertyInfo[] AgcSettingsPropInit(JsonSerializerOptions options)
    {
        // The length must equal the number of slots filled below, which is eight, indices 0 to 7.
        // Adding a property to the JSON shape means raising this count and appending another block
        // at the next index. Slot order is the order the properties are listed for the type.
        var properties = new JsonPropertyInfo[8];
        // Every block follows this pattern. A null Converter lets the options resolve the bool
        // converter, and a null IgnoreCondition or NumberHandling falls back to the options
        // defaults. With JsonPropertyName null, the JSON name comes from PropertyName after any
        // naming policy in the options, so a camel-case policy turns "Enabled" into "enabled".
        var info0 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).Enabled,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).Enabled = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("Enabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
        };
        // The getter and setter cast obj straight to AgcSettings, so this entry only works when
        // the serializer hands it AgcSettings instances.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
        // TargetLufs is a float. Because NumberHandling is null, the options' NumberHandling
        // decides whether a quoted value such as "-16" is accepted on read.
        var info1 = new JsonPropertyInfoValues<float>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).TargetLufs,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).TargetLufs = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TargetLufs",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("TargetLufs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<Type>(), null),
        };
        // Slot 1. Shifting indices changes the order in which properties are listed.
        properties[1] = JsonMetadataServices.CreatePropertyInfo<float>(options, info1);
        // MaxBoostDb has the same float shape as TargetLufs; only the name string and accessors
        // differ.
        var info2 = new JsonPropertyInfoValues<float>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).MaxBoostDb,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).MaxBoostDb = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MaxBoostDb",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("MaxBoostDb", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<Type>(), null),
        };
        // Slot 2.
        properties[2] = JsonMetadataServices.CreatePropertyInfo<float>(options, info2);
        // Speed is typed AgcSpeed rather than a primitive. With Converter null, its JSON form is
        // whatever converter the options resolve for AgcSpeed.
        var info3 = new JsonPropertyInfoValues<global::OBMENIA.Core.Domain.ValueObjects.AgcSpeed>
        {
            // The attribute factory below finds the property by the name string, the exact
            // property type and an empty index list. If the property is renamed or retyped without
            // updating those arguments, GetProperty returns null and no attributes are found.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).Speed,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).Speed = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Speed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("Speed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSpeed), global::System.Array.Empty<Type>(), null),
        };
        // Slot 3. The generic argument must match the JsonPropertyInfoValues type above, or the
        // call will not compile.
        properties[3] = JsonMetadataServices.CreatePropertyInfo<global::OBMENIA.Core.Domain.ValueObjects.AgcSpeed>(options, info3);
        // HoldDuringJingles is a bool with the same settings as Enabled.
        var info4 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).HoldDuringJingles,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).HoldDuringJingles = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "HoldDuringJingles",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("HoldDuringJingles", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
        };
        // Slot 4.
        properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);
        // LimiterEnabled is a bool. It is stored independently of the limiter's float settings,
        // and nothing here links the values when deserializing.
        var info5 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).LimiterEnabled,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).LimiterEnabled = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LimiterEnabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("LimiterEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
        };
        // Slot 5.
        properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
        // LimiterCeilingDb is a float written as given. The setter stores any incoming value
        // without range checks, so limits must be enforced elsewhere if needed.
        var info6 = new JsonPropertyInfoValues<float>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).LimiterCeilingDb,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).LimiterCeilingDb = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LimiterCeilingDb",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("LimiterCeilingDb", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<Type>(), null),
        };
        // Slot 6.
        properties[6] = JsonMetadataServices.CreatePropertyInfo<float>(options, info6);
        // LimiterReleaseMs is the last float. Like the others, it defers number handling and
        // ignore rules to the options.
        var info7 = new JsonPropertyInfoValues<float>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings),
            Converter = null,
            Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).LimiterReleaseMs,
            Setter = static (obj, value) => ((global::OBMENIA.Core.Domain.ValueObjects.AgcSettings)obj).LimiterReleaseMs = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LimiterReleaseMs",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings).GetProperty("LimiterReleaseMs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<Type>(), null),
        };
        // Slot 7 is the final index. It fills the array exactly, so the returned array contains no
        // null entries.
        properties[7] = JsonMetadataServices.CreatePropertyInfo<float>(options, info7);
        return properties;
    }
}
