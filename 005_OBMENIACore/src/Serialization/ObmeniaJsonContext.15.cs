/*
 * Supplies System.Text.Json serializer-context metadata for AuthSession and CompressorPreset.
 * AuthSessionPropInit describes the five AuthSession properties, AuthSessionSerializeHandler
 * writes an AuthSession straight to a Utf8JsonWriter, and AuthSessionCtorParamInit describes how
 * reading fills the init-only members through constructor-style parameters. CompressorPreset
 * metadata is built on first access and cached. In every path the metadata is tied back to this
 * context through OriginatingResolver.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

public partial class ObmeniaJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds the metadata array the serializer uses to read and write AuthSession members by name.
    /// Each entry gets a typed getter and a reflection-based attribute lookup.
    /// </summary>
    private static JsonPropertyInfo[] AuthSessionPropInit(JsonSerializerOptions options)
    {
        // The array has five slots, matching the five AuthSessionCtorParamInit entries, which give
        // Position 0 to 4 in the same order.
        var properties = new JsonPropertyInfo[5];

        // The setter always throws because Token is init-only. Reading has to supply it through
        // the constructor parameter metadata instead of assigning it after the object exists.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AuthSession),
            Converter = null,
            Getter = static obj => ((AuthSession)obj).Token,
            Setter = static (_, _) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Token",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AuthSession).GetProperty(
                    "Token", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string),
                    global::System.Array.Empty<global::System.Type>(), null)
        });
        // Marks Token as non-nullable on both the write side and the read side of the metadata.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // UserId is a Guid, a value type, so no nullability flags are set for it.
        properties[1] = JsonMetadataServices.CreatePropertyInfo<Guid>(options, new JsonPropertyInfoValues<Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AuthSession),
            Converter = null,
            Getter = static obj => ((AuthSession)obj).UserId,
            Setter = static (_, _) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "UserId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AuthSession).GetProperty(
                    "UserId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(Guid),
                    global::System.Array.Empty<global::System.Type>(), null)
        });

        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AuthSession),
            Converter = null,
            Getter = static obj => ((AuthSession)obj).Username,
            Setter = static (_, _) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Username",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AuthSession).GetProperty(
                    "Username", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string),
                    global::System.Array.Empty<global::System.Type>(), null)
        });
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // Role is read through its own UserRole metadata, so its JSON form depends on how UserRole
        // is configured.
        properties[3] = JsonMetadataServices.CreatePropertyInfo<UserRole>(options, new JsonPropertyInfoValues<UserRole>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AuthSession),
            Converter = null,
            Getter = static obj => ((AuthSession)obj).Role,
            Setter = static (_, _) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Role",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AuthSession).GetProperty(
                    "Role", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(UserRole),
                    global::System.Array.Empty<global::System.Type>(), null)
        });

        // CreatedAt is a DateTime, written in the writer's standard date-time format.
        properties[4] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, new JsonPropertyInfoValues<DateTime>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(AuthSession),
            Converter = null,
            Getter = static obj => ((AuthSession)obj).CreatedAt,
            Setter = static (_, _) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CreatedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(AuthSession).GetProperty(
                    "CreatedAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(DateTime),
                    global::System.Array.Empty<global::System.Type>(), null)
        });

        // Returns the entries in the order the writer and the parameter positions expect: Token,
        // UserId, Username, Role, CreatedAt.
        return properties;
    }

    /// <summary>
    /// Fast-path writer that emits properties in a fixed order without going through per-property
    /// metadata.
    /// </summary>
    private void AuthSessionSerializeHandler(Utf8JsonWriter writer, AuthSession value)
    {
        // A null session is written as JSON null rather than as an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // Token is left out of the output entirely when null, even though the metadata marks it
        // non-nullable. Username is treated the same way below.
        var token = value.Token;
        if (token != null)
            writer.WriteString(PropName_token, token);

        // The Guid is written directly as a string with no null check, since it cannot be null.
        writer.WriteString(PropName_userId, value.UserId);

        var username = value.Username;
        if (username != null)
            writer.WriteString(PropName_username, username);

        // The property name is written first, then the enum value is serialized through the
        // context's UserRole metadata. Any converter or naming policy configured for UserRole
        // therefore applies here.
        writer.WritePropertyName(PropName_role);
        JsonSerializer.Serialize(writer, value.Role, UserRole);

        // The DateTime is always written; a default value still appears in the output.
        writer.WriteString(PropName_createdAt, value.CreatedAt);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the five values collected during reading. IsMemberInitializer marks each one as an
    /// object-initializer assignment rather than a real constructor argument.
    /// </summary>
    private static JsonParameterInfoValues[] AuthSessionCtorParamInit() =>
    [
        new()
        {
            // Name must match the JSON property and Position must match the slot in the args array
            // the creator receives. Reordering one without the other would break reading.
            Name = "Token",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "UserId",
            ParameterType = typeof(Guid),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Username",
            ParameterType = typeof(string),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Role",
            ParameterType = typeof(UserRole),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "CreatedAt",
            ParameterType = typeof(DateTime),
            Position = 4,
            IsNullable = false,
            IsMemberInitializer = true
        },
    ];

    #region CompressorPreset

    /// <summary>
    /// Lazily fetches CompressorPreset metadata from Options and caches it in _CompressorPreset.
    /// Later calls return the cached instance without asking Options again.
    /// </summary>
    public JsonTypeInfo<CompressorPreset> CompressorPreset =>
        _CompressorPreset ??= (JsonTypeInfo<CompressorPreset>)Options.GetTypeInfo(typeof(CompressorPreset));

    /// <summary>
    /// Returns CompressorPreset metadata, preferring a converter registered on the options at
    /// runtime when there is one.
    /// </summary>
    private JsonTypeInfo<CompressorPreset> Create_CompressorPreset(JsonSerializerOptions options)
    {
        // If options carry a custom converter for CompressorPreset, the helper returns metadata
        // wrapping it and the object description below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<CompressorPreset>(options, out JsonTypeInfo<CompressorPreset> jsonTypeInfo))
        {
            // ObjectCreator is null, so instances can only be built through the parameterized
            // creator. That creator sets only Id from args[0]; other members come from the
            // property metadata.
            var objectInfo = new JsonObjectInfoValues<CompressorPreset>
            {
                ObjectCreator = null!,
                ObjectWithParameterizedConstructorCreator = static args => new CompressorPreset
                {
                    Id = (Guid)args[0],
                },
                PropertyMetadataInitializer = _ => CompressorPresetPropInit(options),
                ConstructorParameterMetadataInitializer = CompressorPresetCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(CompressorPreset).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = CompressorPresetSerializeHandler
            };

            // Combines the creator, the property and parameter initializers, and
            // CompressorPresetSerializeHandler into one object-metadata instance for these
            // options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CompressorPreset>(options, objectInfo);
            // A null NumberHandling leaves number handling to the options-level setting.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both the converter path and the object path, so each returned instance reports
        // this context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    #endregion
}
