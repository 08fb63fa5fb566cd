/*
 * Supplies System.Text.Json contract metadata for a set of domain enums. Each private Create
 * method takes the serializer options and first asks the base context whether those options carry
 * a converter registered at runtime for that enum. If none does, it wraps the enum converter
 * obtained from the same options in value metadata. Either way, it marks this context as the
 * resolver the metadata came from. Each public property stores its metadata in a backing field on
 * first read, fetching it through Options.GetTypeInfo and casting it to the typed JsonTypeInfo, so
 * later reads reuse that instance.
 */
using System;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace OBMENIA.Core.Serialization
{
    public partial class ObmeniaJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds metadata for DeviceType. It is one of nine Create methods in this part that run
        /// the same three steps, so a change to one step belongs in all of them to keep enum
        /// handling uniform.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.DeviceType> Create_DeviceType(JsonSerializerOptions options)
        {
            // A converter the caller placed in the options takes priority. If one handles
            // DeviceType, this returns true with metadata built around it, and the default enum
            // path below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.DeviceType>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.DeviceType> jsonTypeInfo))
            {
                // Reached only when no runtime converter applies. The enum is then described as a
                // single JSON value rather than an object with properties, and it uses the enum
                // converter derived from these same options.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.DeviceType>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.DeviceType>(options));
            }

            // Set on both paths, so whichever metadata was chosen reports this context as its
            // source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.HighLatitudeRule> HighLatitudeRule => _HighLatitudeRule ?? (_HighLatitudeRule = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.HighLatitudeRule>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.HighLatitudeRule)));
        /// <summary>
        /// Runs the same sequence for HighLatitudeRule: runtime converter first, default enum
        /// converter as the fallback, then the origin stamp.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.HighLatitudeRule> Create_HighLatitudeRule(JsonSerializerOptions options)
        {
            // For example, if options.Converters holds a converter for HighLatitudeRule, this call
            // returns true and the CreateValueInfo call below never runs.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.HighLatitudeRule>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.HighLatitudeRule> jsonTypeInfo))
            {
                // Passing options to both calls keeps the converter and the metadata tied to the
                // same options instance that will use them.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.HighLatitudeRule>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.HighLatitudeRule>(options));
            }

            // Stamped after the branch rather than inside it, so the runtime-converter result is
            // marked as well.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.JingleTargetType> JingleTargetType => _JingleTargetType ?? (_JingleTargetType = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.JingleTargetType>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.JingleTargetType)));
        /// <summary>
        /// Builds JingleTargetType metadata by the same check-then-fallback order.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.JingleTargetType> Create_JingleTargetType(JsonSerializerOptions options)
        {
            // The out variable is assigned by this call on success. On failure, it is replaced
            // inside the block before it is used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.JingleTargetType>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.JingleTargetType> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.JingleTargetType>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.JingleTargetType>(options));
            }

            // Without this line, the metadata would not name this context as the resolver that
            // produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackMode> PlaybackMode => _PlaybackMode ?? (_PlaybackMode = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackMode>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.PlaybackMode)));
        /// <summary>
        /// Builds PlaybackMode metadata. The order matters: checking for a runtime converter after
        /// creating default metadata would ignore converters the caller registered.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackMode> Create_PlaybackMode(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.PlaybackMode>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackMode> jsonTypeInfo))
            {
                // Fallback for PlaybackMode when the options hold no converter for it.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.PlaybackMode>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.PlaybackMode>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackState> PlaybackState => _PlaybackState ?? (_PlaybackState = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackState>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.PlaybackState)));
        /// <summary>
        /// Builds PlaybackState metadata with the same steps as the methods above.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackState> Create_PlaybackState(JsonSerializerOptions options)
        {
            // A runtime converter for PlaybackState, if present, decides how its values are
            // written and read.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.PlaybackState>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlaybackState> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.PlaybackState>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.PlaybackState>(options));
            }

            // Origin stamp for PlaybackState metadata, applied whichever branch ran.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind> PlayerAlertKind => _PlayerAlertKind ?? (_PlayerAlertKind = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.PlayerAlertKind)));
        /// <summary>
        /// Builds PlayerAlertKind metadata through the shared three-step sequence.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind> Create_PlayerAlertKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind> jsonTypeInfo))
            {
                // Default path for PlayerAlertKind when no converter in the options covers it.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.Prayer> Prayer => _Prayer ?? (_Prayer = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.Prayer>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.Prayer)));
        /// <summary>
        /// Builds Prayer metadata. The pattern is identical, with only the type argument changing.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.Prayer> Create_Prayer(JsonSerializerOptions options)
        {
            // A runtime converter for Prayer replaces the default enum handling entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.Prayer>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.Prayer> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.Prayer>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.Prayer>(options));
            }

            // Marks the Prayer metadata as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod> PrayerCalculationMethod => _PrayerCalculationMethod ?? (_PrayerCalculationMethod = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod)));
        /// <summary>
        /// Builds PrayerCalculationMethod metadata in the same order: runtime converter check, enum
        /// fallback, origin stamp.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod> Create_PrayerCalculationMethod(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod> jsonTypeInfo))
            {
                // Fallback for PrayerCalculationMethod, built from the enum converter of the
                // supplied options.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.PrayerCalculationMethod>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState> ProcessAttachmentState => _ProcessAttachmentState ?? (_ProcessAttachmentState = (JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState)));
        /// <summary>
        /// Builds metadata for the non-nullable ProcessAttachmentState. The nullable form is
        /// exposed through its own property and its own cache field.
        /// </summary>
        private JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState> Create_ProcessAttachmentState(JsonSerializerOptions options)
        {
            // A runtime converter registered for ProcessAttachmentState is taken here before any
            // default handling.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState>(options, out JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState>(options, JsonMetadataServices.GetEnumConverter<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState>(options));
            }

            // Stamped on both branches, matching every other Create method in this part.
            jsonTypeInfo.OriginatingResolver = this;
            // Returns the metadata without storing it here. Storage happens in the backing fields
            // read by the public properties.
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Nullable<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState>> NullableProcessAttachmentState => _NullableProcessAttachmentState ?? (_NullableProcessAttachmentState = (JsonTypeInfo<global::System.Nullable<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::OBMENIA.Core.Domain.Enums.ProcessAttachmentState>)));
    }
}
