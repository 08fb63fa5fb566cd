#pragma warning disable CS0108 // Hide inherited member
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument
#pragma warning disable CS8618 // Non-nullable field must contain a value
#pragma warning disable CS8619 // Nullability of reference types
#pragma warning disable CS8714 // The type 'TKey'..'TKey' doesn't match target preconditions
#pragma warning disable CS8766 // Parameter doesn't have the expected nullability
#pragma warning disable SYSLIB1007 // Source generated contexts shouldn't override property

namespace OBMENIA.Licensing.Serialization
{
    using System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class LicensingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the contract for DeactivateResponseData and returns it with this context recorded
        /// as its owner. The OfflineLicenseEnvelope, RenewalLinkRequest and RenewalLinkResponseData
        /// builders further down repeat exactly these steps for their own types.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.DeactivateResponseData> Create_DeactivateResponseData(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a custom converter for this type, the call returns metadata
            // built around that converter and the object description below is skipped. In that
            // case the converter, not the property list or the fast-path handler, decides the JSON
            // shape.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Licensing.Serialization.DeactivateResponseData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.DeactivateResponseData> jsonTypeInfo))
            {
                // Describes the object to the library: how to construct it, where its property
                // metadata comes from, and which method writes it directly.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.DeactivateResponseData> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.DeactivateResponseData>
                {
                    // With no parameterized creator and no constructor-parameter metadata,
                    // deserialization makes an empty instance through the parameterless
                    // constructor and then fills it through the property setters. The property
                    // initializer ignores its argument and calls DeactivateResponseDataPropInit
                    // with the captured options. The constructor lookup by reflection sits inside
                    // a factory that runs only if attributes are asked for.
                    ObjectCreator = () => new global::OBMENIA.Licensing.Serialization.DeactivateResponseData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DeactivateResponseDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.DeactivateResponseData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { }, modifiers: null),
                    SerializeHandler = DeactivateResponseDataSerializeHandler
                };

                // Combines the options and the description into a JsonTypeInfo. The property array
                // is not built here; the library calls the initializer when it first needs the
                // properties.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Licensing.Serialization.DeactivateResponseData>(options, objectInfo);
                // Null means the type sets no number handling of its own, so whatever the options
                // specify governs its numeric members.
                jsonTypeInfo.NumberHandling = null;
            }

            // Assigned on both branches, so converter-based metadata also reports this context as
            // the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns one JsonPropertyInfo per serialized member. The array length has to match the
        /// number of slots filled, here 1 for Message. A slot left null would break the property
        /// list the library walks.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DeactivateResponseDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // The getter and setter receive the instance as object and cast it back to
            // DeactivateResponseData. The setter's null-forgiving operator only quiets the
            // compiler and adds no runtime check.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // These flags describe a public, non-virtual property. A null Converter,
                // IgnoreCondition and NumberHandling defer to the options. A null JsonPropertyName
                // means no explicit name was given, so the metadata path derives the JSON name
                // from PropertyName and any naming policy in the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.DeactivateResponseData),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.DeactivateResponseData)obj).Message,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.DeactivateResponseData)obj).Message = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.DeactivateResponseData).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: new global::System.Type[] { }, modifiers: null),
            };
            // Turns the description into a typed JsonPropertyInfo bound to these options;
            // converter lookup for string happens through the options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marks Message as non-nullable for both reading and writing. When the options respect
            // nullable annotations, reading a JSON null into it, or writing it while it is null,
            // fails instead of passing through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes a DeactivateResponseData directly, without walking the property metadata. A null
        /// instance becomes a JSON null literal rather than an empty object.
        /// </summary>
        private void DeactivateResponseDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Licensing.Serialization.DeactivateResponseData? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The getter is read once into a local. A null Message is left out entirely instead of
            // being written as null. For example, Message "done" yields a one-member object, while
            // a null Message yields an empty object.
            var __value_Message = value.Message;
            if (__value_Message != null)
            {
                writer.WriteString(PropName_message, __value_Message);
            }

            // Closes the object opened above. Every exit after WriteStartObject must reach this
            // call, or the writer is left inside an unfinished object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for the given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope> OfflineLicenseEnvelope
        {
            // Returns the cached contract. The first call resolves it through Options.GetTypeInfo
            // and casts it to the typed form, and later calls reuse the stored field. Concurrent
            // first calls may each resolve, and the last assignment is the one kept.
            get => _OfflineLicenseEnvelope ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope>)Options.GetTypeInfo(typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope));
        }
        /// <summary>
        /// Same steps as Create_DeactivateResponseData, applied to OfflineLicenseEnvelope with its
        /// own initializer and handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope> Create_OfflineLicenseEnvelope(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter registered in the options for OfflineLicenseEnvelope takes
            // precedence over the description built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope>
                {
                    // The envelope is likewise built empty by its parameterless constructor and
                    // then filled property by property.
                    ObjectCreator = () => new global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => OfflineLicenseEnvelopePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { }, modifiers: null),
                    SerializeHandler = OfflineLicenseEnvelopeSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Three slots, filled in order: Version, Format and Token. The slot order is the order the
        /// metadata path reads and writes them in.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] OfflineLicenseEnvelopePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // Version is an int, so it gets no nullability flags; the null-forgiving operator on
            // its setter has no effect on a value type.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope)obj).Version,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope)obj).Version = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: new global::System.Type[] { }, modifiers: null),
            };
            // No IsGetNullable or IsSetNullable assignment follows, because an int can never hold
            // null.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope)obj).Format,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope)obj).Format = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Format",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope).GetProperty("Format", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Format is marked non-nullable in both directions, so under nullable-respecting
            // options a JSON null for it is rejected.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope)obj).Token,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope)obj).Token = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Token",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope).GetProperty("Token", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Token gets the same non-nullable treatment as Format.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes an envelope directly. Version is always emitted, while Format and Token appear
        /// only when non-null. For example, Version 0, Format null and Token "t" produces an object
        /// holding the number 0 and the token string only.
        /// </summary>
        private void OfflineLicenseEnvelopeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Licensing.Serialization.OfflineLicenseEnvelope? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Written without a check: an int has no null case, so a default 0 still appears in
            // the output.
            writer.WriteNumber(PropName_version, value.Version);

            var __value_Format = value.Format;
            // A null Format is skipped, so readers see the member as absent rather than as null.
            if (__value_Format != null)
            {
                writer.WriteString(PropName_format, __value_Format);
            }

            var __value_Token = value.Token;
            // Token follows the same rule as Format: present only when non-null.
            if (__value_Token != null)
            {
                writer.WriteString(PropName_token, __value_Token);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for the given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest> RenewalLinkRequest
        {
            // Caches the RenewalLinkRequest contract on first use in the same way as the
            // OfflineLicenseEnvelope property.
            get => _RenewalLinkRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest>)Options.GetTypeInfo(typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest));
        }
        /// <summary>
        /// Builds the RenewalLinkRequest contract with the same steps as the other Create_ methods.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest> Create_RenewalLinkRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A custom converter in the options for RenewalLinkRequest bypasses the object
            // description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest>
                {
                    ObjectCreator = () => new global::OBMENIA.Licensing.Serialization.RenewalLinkRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RenewalLinkRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { }, modifiers: null),
                    SerializeHandler = RenewalLinkRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RenewalLinkRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Four slots, in this order: LicenseKey, ComputerId, ComputerName and AppVersion.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).LicenseKey,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).LicenseKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LicenseKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest).GetProperty("LicenseKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Only LicenseKey is marked non-nullable. The other three properties keep the default,
            // so a null for them passes through the metadata path even under nullable-respecting
            // options.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).ComputerId,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).ComputerId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ComputerId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest).GetProperty("ComputerId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: new global::System.Type[] { }, modifiers: null),
            };
            // ComputerId has no nullability assignment, unlike LicenseKey.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).ComputerName,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).ComputerName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ComputerName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest).GetProperty("ComputerName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: new global::System.Type[] { }, modifiers: null),
            };
            // ComputerName has no nullability assignment, unlike LicenseKey.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).AppVersion,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkRequest)obj).AppVersion = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AppVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkRequest).GetProperty("AppVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: new global::System.Type[] { }, modifiers: null),
            };
            // AppVersion has no nullability assignment either; the array is now full, with four of
            // four slots set.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes a request directly, emitting each of the four strings only when it is non-null.
        /// For example, LicenseKey "k" and AppVersion "1" with both computer fields null produces
        /// an object holding just those two members.
        /// </summary>
        private void RenewalLinkRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Licensing.Serialization.RenewalLinkRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_LicenseKey = value.LicenseKey;
            // Skipped when null. Because nothing is written for a null key, the non-nullable
            // marking on LicenseKey does not come into play on this path.
            if (__value_LicenseKey != null)
            {
                writer.WriteString(PropName_license_key, __value_LicenseKey);
            }

            var __value_ComputerId = value.ComputerId;
            // A null ComputerId leaves the member out of the object.
            if (__value_ComputerId != null)
            {
                writer.WriteString(PropName_computer_id, __value_ComputerId);
            }

            var __value_ComputerName = value.ComputerName;
            // A null ComputerName leaves the member out of the object.
            if (__value_ComputerName != null)
            {
                writer.WriteString(PropName_computer_name, __value_ComputerName);
            }

            var __value_AppVersion = value.AppVersion;
            // A null AppVersion leaves the member out of the object.
            if (__value_AppVersion != null)
            {
                writer.WriteString(PropName_app_version, __value_AppVersion);
            }

            // Ends the request object that the earlier WriteStartObject opened.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for the given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData> RenewalLinkResponseData
        {
            // Caches the RenewalLinkResponseData contract on first use, in the same way as the
            // other typed properties.
            get => _RenewalLinkResponseData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData>)Options.GetTypeInfo(typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData));
        }
        /// <summary>
        /// Builds the RenewalLinkResponseData contract with the same steps as the other Create_
        /// methods.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData> Create_RenewalLinkResponseData(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter in the options for RenewalLinkResponseData takes precedence over
            // the object description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData>
                {
                    // Deserialization creates an empty RenewalLinkResponseData through its
                    // parameterless constructor and then fills it through the setters listed by
                    // RenewalLinkResponseDataPropInit.
                    ObjectCreator = () => new global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RenewalLinkResponseDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { }, modifiers: null),
                    SerializeHandler = RenewalLinkResponseDataSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData>(options, objectInfo);
                // Leaves number handling to the options, as for the other types.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the producing resolver on both branches, matching the other
            // builders.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
