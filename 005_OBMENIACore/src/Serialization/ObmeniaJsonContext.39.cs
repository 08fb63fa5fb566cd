/*
 * Writes a UiState object to JSON by hand and builds the cached serializer metadata for User.
 * UiStateSerializeHandler emits UiState's properties in a fixed order under the PropName_ names
 * and leaves out any property whose value is null. It passes string and Guid lists to
 * ListStringSerializeHandler and ListGuidSerializeHandler. It passes nullable bools and the
 * Guid-to-string dictionary to JsonSerializer with this context's NullableBoolean and
 * DictionaryGuidString metadata. The User property fetches its metadata once through Options and
 * keeps it in _User. Create_User builds that metadata unless a runtime converter takes over, and
 * wires in UserSerializeHandler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization
{
    public partial class ObmeniaJsonContext : JsonSerializerContext
    {
        private void UiStateSerializeHandler(Utf8JsonWriter writer, global::OBMENIA.Core.Domain.Entities.UiState? value)
        {
            // A null UiState becomes a JSON null literal rather than an empty object, so callers
            // can tell an absent state from one with every member unset.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                // Each property sits in its own block so propVal can be redeclared with a
                // different type. A null member is omitted entirely instead of written as null.
                // For example, a UiState with only SelectedZoneId set produces an object with that
                // single key.
                string? propVal = value.ActiveActivityView;
                if (propVal != null)
                {
                    writer.WriteString(PropName_activeActivityView, propVal);
                }
            }

            {
                string? propVal = value.SelectedZoneId;
                if (propVal != null)
                {
                    writer.WriteString(PropName_selectedZoneId, propVal);
                }
            }

            {
                string? propVal = value.DeviceSidePanelView;
                if (propVal != null)
                {
                    writer.WriteString(PropName_deviceSidePanelView, propVal);
                }
            }

            {
                string? propVal = value.SelectedDeviceId;
                if (propVal != null)
                {
                    writer.WriteString(PropName_selectedDeviceId, propVal);
                }
            }

            {
                string? propVal = value.PlayerTypeFilter;
                if (propVal != null)
                {
                    writer.WriteString(PropName_playerTypeFilter, propVal);
                }
            }

            {
                string? propVal = value.ZoneFilter;
                if (propVal != null)
                {
                    writer.WriteString(PropName_zoneFilter, propVal);
                }
            }

            {
                string? propVal = value.DeviceTypeFilter;
                if (propVal != null)
                {
                    writer.WriteString(PropName_deviceTypeFilter, propVal);
                }
            }

            {
                string? propVal = value.MatrixPlayerTypeFilter;
                if (propVal != null)
                {
                    writer.WriteString(PropName_matrixPlayerTypeFilter, propVal);
                }
            }

            {
                string? propVal = value.MatrixZoneFilter;
                if (propVal != null)
                {
                    writer.WriteString(PropName_matrixZoneFilter, propVal);
                }
            }

            {
                List<string>? propVal = value.StreamHistory;
                if (propVal != null)
                {
                    // The property name is written here, so the list handler that follows only has
                    // to emit the array value in that position.
                    writer.WritePropertyName(PropName_streamHistory);
                    ListStringSerializeHandler(writer, propVal);
                }
            }

            {
                List<global::System.Guid>? propVal = value.PlayersDisplayOrder;
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_playersDisplayOrder);
                    ListGuidSerializeHandler(writer, propVal);
                }
            }

            {
                List<global::System.Guid>? propVal = value.ZonesDisplayOrder;
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_zonesDisplayOrder);
                    ListGuidSerializeHandler(writer, propVal);
                }
            }

            {
                string? propVal = value.PlayerSortMode;
                if (propVal != null)
                {
                    writer.WriteString(PropName_playerSortMode, propVal);
                }
            }

            {
                string? propVal = value.ZoneSortMode;
                if (propVal != null)
                {
                    writer.WriteString(PropName_zoneSortMode, propVal);
                }
            }

            {
                List<global::System.Guid>? propVal = value.DevicesDisplayOrder;
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_devicesDisplayOrder);
                    ListGuidSerializeHandler(writer, propVal);
                }
            }

            {
                List<global::System.Guid>? propVal = value.InputDevicesDisplayOrder;
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_inputDevicesDisplayOrder);
                    ListGuidSerializeHandler(writer, propVal);
                }
            }

            {
                string? propVal = value.DeviceSortMode;
                if (propVal != null)
                {
                    writer.WriteString(PropName_deviceSortMode, propVal);
                }
            }

            {
                bool? propVal = value.EqSectionCollapsed;
                // The check is against null, not false, so a section stored as not collapsed is
                // still written. Only an unset value is dropped.
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_eqSectionCollapsed);
                    // Passing the context's NullableBoolean metadata keeps the write on
                    // source-generated type info instead of reflection-based lookup.
                    JsonSerializer.Serialize(writer, propVal, NullableBoolean);
                }
            }

            {
                bool? propVal = value.CompressorSectionCollapsed;
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_compressorSectionCollapsed);
                    JsonSerializer.Serialize(writer, propVal, NullableBoolean);
                }
            }

            {
                bool? propVal = value.SourcesSectionCollapsed;
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_sourcesSectionCollapsed);
                    JsonSerializer.Serialize(writer, propVal, NullableBoolean);
                }
            }

            {
                Dictionary<global::System.Guid, string>? propVal = value.PlayerDetailTabs;
                if (propVal != null)
                {
                    writer.WritePropertyName(PropName_playerDetailTabs);
                    // The DictionaryGuidString metadata makes each Guid key become a JSON property
                    // name, paired with its string value.
                    JsonSerializer.Serialize(writer, propVal, DictionaryGuidString);
                }
            }

            // This closes the object opened at the start. Any early exit between the two calls
            // would leave the writer inside an unfinished object.
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.User> User
        {
            // The first read asks Options for the User type info and stores it in _User. Later
            // reads return that cached instance without another lookup.
            get => _User ??= (JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.User>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Entities.User));
        }

        private JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.User> Create_User(JsonSerializerOptions options)
        {
            // When the options carry a runtime converter for User, its type info is used as is,
            // and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Entities.User>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Entities.User>? jsonTypeInfo))
            {
                // With ObjectCreator left null, a User is created through the parameterized
                // creator. args[0] is cast to Guid for Id and args[1] to DateTime for CreatedAt,
                // so these indexes must follow the parameter order that UserCtorParamInit
                // describes. The attribute provider looks up the parameterless instance
                // constructor, public or not.
                var objectInfo = new JsonObjectInfoValues<global::OBMENIA.Core.Domain.Entities.User> { ObjectCreator = null, ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Domain.Entities.User { Id = (global::System.Guid)args[0], CreatedAt = (global::System.DateTime)args[1] }, PropertyMetadataInitializer = _ => UserPropInit(options), ConstructorParameterMetadataInitializer = UserCtorParamInit, ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.Entities.User).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null), SerializeHandler = UserSerializeHandler };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling sets no per-type override, so the number handling
                // configured on the options applies to User.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, including the converter path, so the returned type info
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
