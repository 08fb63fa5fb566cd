/*
 * Describes three licensing payload types to System.Text.Json without reflecting over their
 * members at run time: RenewalLinkResponseData gets a property list and a direct writer,
 * SoundMachineSessionRequest gets cached type info, a property list and a writer, and
 * SoundMachineSessionResponseData gets cached type info. A public property such as
 * SoundMachineSessionRequest caches the result of Options.GetTypeInfo, which resolves through this
 * context to the matching Create_ method. Each Create_ method returns a custom converter's type
 * info when the options have one, and otherwise builds object metadata whose property array comes
 * lazily from a PropInit method and whose SerializeHandler writes straight to a Utf8JsonWriter.
 * When a direct writer runs, member names come from the PropName_ fields rather than from the
 * PropertyName strings in the metadata.
 */
#pragma warning disable CS8765, SYSLIB1223

#nullable enable

namespace OBMENIA.Licensing.Serialization
{
    public partial class LicensingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the four property descriptors for RenewalLinkResponseData, which are used for
        /// reading and for any write that does not go through the direct writer. The array index
        /// fixes each property's position: CheckoutUrl, LicenseTypeName, SupportExpiresAt,
        /// RenewalDays. Every CreatePropertyInfo call receives the same options instance, so all
        /// four descriptors are bound to it.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RenewalLinkResponseDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of descriptors filled in below, because any slot
            // left unfilled would stay null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // JsonPropertyName is null, so the name matched when reading is PropertyName after any
            // naming policy on the options. A null Converter means the options supply the string
            // converter. The null-forgiving operator in the setter only silences the compiler, so
            // a null read from JSON can still be stored unless nullability is enforced.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                // These flags describe a public, non-virtual instance property, so the serializer
                // includes it by default without a JsonInclude attribute.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).CheckoutUrl,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).CheckoutUrl = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CheckoutUrl",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData).GetProperty("CheckoutUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The static getter and setter cast obj to RenewalLinkResponseData, so they rely on
            // the serializer passing only instances of that type.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Both flags matter only when the options respect nullable annotations. In that case,
            // writing a null CheckoutUrl through metadata or reading a JSON null into it raises an
            // error. LicenseTypeName and SupportExpiresAt below keep the default flags and accept
            // null.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Same shape as CheckoutUrl, but no nullability flags are set afterwards, so null is
            // allowed in both directions whatever the options say.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).LicenseTypeName,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).LicenseTypeName = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LicenseTypeName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData).GetProperty("LicenseTypeName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // SupportExpiresAt is a plain string, so no date parsing happens here and the text
            // read from JSON is stored unchanged.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).SupportExpiresAt,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).SupportExpiresAt = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData).GetProperty("SupportExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // RenewalDays is int?, so a JSON null maps to no value instead of an error. The type
            // passed to GetProperty in AttributeProviderFactory is typeof(int?) so that it matches
            // the property.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                // NumberHandling default defers to the options: under Strict handling a quoted
                // "30" is rejected when reading, and 30 is written as a bare number.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).RenewalDays,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData)obj).RenewalDays = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RenewalDays",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData).GetProperty("RenewalDays", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The generic argument is int?, so the descriptor uses the nullable converter, which
            // accepts JSON null as well as numbers.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info3);

            // The serializer calls this once, when it first needs the properties of this type, and
            // keeps the returned array.
            return properties;
        }

        /// <summary>
        /// Writes RenewalLinkResponseData in a fixed member order and leaves out any property whose
        /// value is null instead of writing a JSON null, regardless of the options' ignore
        /// condition. For example, CheckoutUrl "a" and RenewalDays 30 with the other two null
        /// produce an object with exactly two members: the string, then the number.
        /// </summary>
        private void RenewalLinkResponseDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Licensing.Serialization.RenewalLinkResponseData? value)
        {
            // A null object becomes the JSON literal null, and no braces are written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opens the object. WriteEndObject at the end must balance it, and an exception
            // between the two leaves the writer inside an unfinished object.
            writer.WriteStartObject();

            // Each value is read into a local once, so every getter runs a single time per write.
            var objectValue0 = value.CheckoutUrl;
            if (objectValue0 != null) 
            {
                // WriteString emits the name from the PropName_ field and the escaped string value
                // together.
                writer.WriteString(PropName_checkout_url, objectValue0);
            }
            var objectValue1 = value.LicenseTypeName;
            if (objectValue1 != null) 
            {
                writer.WriteString(PropName_license_type_name, objectValue1);
            }
            var objectValue2 = value.SupportExpiresAt;
            if (objectValue2 != null) 
            {
                writer.WriteString(PropName_support_expires_at, objectValue2);
            }
            // A missing RenewalDays fails the test below, so the member is omitted rather than
            // written as null.
            int? objectValue3 = value.RenewalDays;
            if (objectValue3 != null) 
            {
                // The name is written on its own because the value goes through the serializer
                // instead of a writer method that takes both.
                writer.WritePropertyName(PropName_renewal_days);
                // The value is handed to this context's NullableInt32 metadata. Since it is known
                // to be non-null here, a number such as 30 is written, never null.
                global::System.Text.Json.JsonSerializer.Serialize(writer, objectValue3, this.NullableInt32);
            }

            // Closes the object opened above, after all four members have been considered.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the metadata on first use. The cast holds because GetTypeInfo is asked for
        /// exactly this type. There is no lock, so two threads may both call GetTypeInfo the first
        /// time, and the later assignment simply replaces the earlier reference.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest> SoundMachineSessionRequest
            => _SoundMachineSessionRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest>)Options.GetTypeInfo(typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest));

        /// <summary>
        /// Builds metadata for SoundMachineSessionRequest when the options resolve that type
        /// through this context. If the options carry a custom converter for the type, that
        /// converter's type info is returned and nothing else is built; otherwise object metadata
        /// is assembled from the pieces below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest> Create_SoundMachineSessionRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest> jsonTypeInfo))
            {
                // Each entry supplies one piece of the object contract: construction, the property
                // list, the attribute lookup and the direct writer.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest>
                {
                    // Reading creates an empty request with the parameterless constructor, then
                    // fills it through the property setters. No constructor parameters are bound,
                    // because both the parameterized creator and the parameter initializer are
                    // null. The property initializer ignores its argument and uses the options
                    // captured from this call.
                    ObjectCreator = static () => new global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LicensingJsonContext.SoundMachineSessionRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = this.SoundMachineSessionRequestSerializeHandler
                };

                // CreateObjectInfo stores the SerializeHandler, which the serializer can use as a
                // fast path when the options allow it; otherwise it writes through the property
                // metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Default leaves number handling for this type to the options.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both branches, so the returned metadata records this context as its resolver
            // whichever way it was obtained.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds seven string property descriptors in this order: LicenseKey, SoftwareName,
        /// ComputerId, ComputerName, AppVersion, SmUsername, SmPassword. LicenseKey at index 0
        /// keeps the default nullability flags, while the other six are marked non-nullable for
        /// both reading and writing.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SoundMachineSessionRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Seven slots, one for each descriptor assigned below, indexed 0 to 6.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            // Here the value type is non-nullable string, unlike the string? entries of
            // RenewalLinkResponseData, yet the setter still stores whatever the string converter
            // produces.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).LicenseKey,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).LicenseKey = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LicenseKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetProperty("LicenseKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // No IsGetNullable or IsSetNullable follows, so a null LicenseKey is accepted even
            // when the options enforce nullable annotations.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).SoftwareName,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).SoftwareName = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SoftwareName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetProperty("SoftwareName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // From here on, each string property is flagged non-nullable. With nullable
            // annotations respected, a JSON null for SoftwareName, or a null SoftwareName written
            // through metadata, fails.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).ComputerId,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).ComputerId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ComputerId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetProperty("ComputerId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // ComputerId follows the same non-nullable rule as SoftwareName.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).ComputerName,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).ComputerName = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ComputerName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetProperty("ComputerName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).AppVersion,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).AppVersion = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AppVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetProperty("AppVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).SmUsername,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).SmUsername = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SmUsername",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetProperty("SmUsername", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).SmPassword,
                Setter = static (obj, value) => ((global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest)obj).SmPassword = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SmPassword",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest).GetProperty("SmPassword", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            // The order of this array matches the order in which
            // SoundMachineSessionRequestSerializeHandler writes members.
            return properties;
        }

        /// <summary>
        /// Writes SoundMachineSessionRequest under the same rules as the renewal writer: JSON null
        /// for a null object, a fixed member order, and no member at all for a null property. This
        /// writer tests each value itself, so a null SoftwareName is simply left out here even
        /// though its metadata marks it non-nullable.
        /// </summary>
        private void SoundMachineSessionRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Licensing.Serialization.SoundMachineSessionRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The seven checks are independent. For example, a request with only LicenseKey and
            // ComputerId set produces an object containing just those two string members, in that
            // order.
            var objectValue0 = value.LicenseKey;
            if (objectValue0 != null) 
            {
                writer.WriteString(PropName_license_key, objectValue0);
            }
            var objectValue1 = value.SoftwareName;
            if (objectValue1 != null) 
            {
                writer.WriteString(PropName_software_name, objectValue1);
            }
            var objectValue2 = value.ComputerId;
            if (objectValue2 != null) 
            {
                writer.WriteString(PropName_computer_id, objectValue2);
            }
            var objectValue3 = value.ComputerName;
            if (objectValue3 != null) 
            {
                writer.WriteString(PropName_computer_name, objectValue3);
            }
            var objectValue4 = value.AppVersion;
            if (objectValue4 != null) 
            {
                writer.WriteString(PropName_app_version, objectValue4);
            }
            var objectValue5 = value.SmUsername;
            if (objectValue5 != null) 
            {
                // SmUsername and SmPassword are written like every other string, with only JSON
                // escaping applied to the value.
                writer.WriteString(PropName_sm_username, objectValue5);
            }
            var objectValue6 = value.SmPassword;
            if (objectValue6 != null) 
            {
                writer.WriteString(PropName_sm_password, objectValue6);
            }

            // Closes the object opened by WriteStartObject above.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Uses the same lazy, unlocked cache as SoundMachineSessionRequest, here for the response
        /// type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData> SoundMachineSessionResponseData
            => _SoundMachineSessionResponseData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData>)Options.GetTypeInfo(typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData));

        /// <summary>
        /// Follows the same sequence as Create_SoundMachineSessionRequest. A custom converter on
        /// the options takes precedence; otherwise object metadata is built from the parameterless
        /// constructor, SoundMachineSessionResponseDataPropInit (run only when properties are first
        /// needed) and SoundMachineSessionResponseDataSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData> Create_SoundMachineSessionResponseData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData>
                {
                    // The response is created empty and filled through its setters. The property
                    // initializer uses the options captured from this call.
                    ObjectCreator = static () => new global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LicensingJsonContext.SoundMachineSessionResponseDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Licensing.Serialization.SoundMachineSessionResponseData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = this.SoundMachineSessionResponseDataSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Default leaves number handling for the response type to the options.
                jsonTypeInfo.NumberHandling = default;
            }

            // Recorded on both branches, so the type info points back to this context even when a
            // custom converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
