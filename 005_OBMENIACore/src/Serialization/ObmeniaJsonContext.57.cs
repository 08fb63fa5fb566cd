#pragma warning disable CS8600
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
#pragma warning disable CS8618
#pragma warning disable CS8619
#pragma warning disable CS8620
#pragma warning disable CS8631
#pragma warning disable CS8632
#pragma warning disable CS8633
#pragma warning disable CS8765
#pragma warning disable CS9135
#pragma warning disable CS9264
#pragma warning disable CS9267
#pragma warning disable CS9270
#pragma warning disable IL2026
#pragma warning disable IL3050

using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Device = OBMENIA.Core.Domain.Entities.Device;
using InputDevice = OBMENIA.Core.Domain.Entities.InputDevice;
using Zone = OBMENIA.Core.Domain.Entities.Zone;
using ZoneDefinition = OBMENIA.Core.Domain.Entities.ZoneDefinition;
using Player = OBMENIA.Core.Domain.Entities.Player;
using Playlist = OBMENIA.Core.Domain.Entities.Playlist;
using Track = OBMENIA.Core.Domain.Entities.Track;
using ScheduledTask = OBMENIA.Core.Domain.Entities.ScheduledTask;
using Workspace = OBMENIA.Core.Domain.Entities.Workspace;
using WindowState = OBMENIA.Core.Domain.Entities.WindowState;
using UiState = OBMENIA.Core.Domain.Entities.UiState;
using AppSettings = OBMENIA.Core.Domain.Entities.AppSettings;
using AudioFormat = OBMENIA.Core.Domain.ValueObjects.AudioFormat;
using Duration = OBMENIA.Core.Domain.ValueObjects.Duration;
using Level = OBMENIA.Core.Domain.ValueObjects.Level;
using Frequency = OBMENIA.Core.Domain.ValueObjects.Frequency;
using EqualizerSettings = OBMENIA.Core.Domain.ValueObjects.EqualizerSettings;
using CompressorSettings = OBMENIA.Core.Domain.ValueObjects.CompressorSettings;
using AgcSettings = OBMENIA.Core.Domain.ValueObjects.AgcSettings;
using StreamZoneSettings = OBMENIA.Core.Domain.ValueObjects.StreamZoneSettings;
using StreamCodec = OBMENIA.Core.Domain.Enums.StreamCodec;
using StreamState = OBMENIA.Core.Domain.Enums.StreamState;
using Prayer = OBMENIA.Core.Domain.Enums.Prayer;
using PrayerCalculationMethod = OBMENIA.Core.Domain.Enums.PrayerCalculationMethod;
using AsrMethod = OBMENIA.Core.Domain.Enums.AsrMethod;
using HighLatitudeRule = OBMENIA.Core.Domain.Enums.HighLatitudeRule;
using AirAlertBecomes = OBMENIA.Core.Domain.Enums.AirAlertBecomes;
using AirAlertTriggerConfig = OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig;
using DomainEvent = OBMENIA.Core.Events.DomainEvent;
using PlayerStateChangedEvent = OBMENIA.Core.Events.PlayerStateChangedEvent;
using PlayerFailoverChangedEvent = OBMENIA.Core.Events.PlayerFailoverChangedEvent;
using ProcessAttachmentChangedEvent = OBMENIA.Core.Events.ProcessAttachmentChangedEvent;
using AirPlaySessionChangedEvent = OBMENIA.Core.Events.AirPlaySessionChangedEvent;
using SoundMachineSessionChangedEvent = OBMENIA.Core.Events.SoundMachineSessionChangedEvent;
using SoundMachineSessionState = OBMENIA.Core.Domain.Enums.SoundMachineSessionState;
using SoundMachineSourceKind = OBMENIA.Core.Domain.Enums.SoundMachineSourceKind;
using PlayerVolumeChangedEvent = OBMENIA.Core.Events.PlayerVolumeChangedEvent;
using ZoneVolumeChangedEvent = OBMENIA.Core.Events.ZoneVolumeChangedEvent;
using RoutingChangedEvent = OBMENIA.Core.Events.RoutingChangedEvent;
using DuckingChangedEvent = OBMENIA.Core.Events.DuckingChangedEvent;
using LevelUpdateEvent = OBMENIA.Core.Events.LevelUpdateEvent;
using AudioLevel = OBMENIA.Core.Events.AudioLevel;
using AgcReading = OBMENIA.Core.Events.AgcReading;
using WorkspaceInfo = OBMENIA.Core.Abstractions.WorkspaceInfo;
using RestoreMismatchInfo = OBMENIA.Core.Abstractions.RestoreMismatchInfo;
using MissingZoneInfo = OBMENIA.Core.Abstractions.MissingZoneInfo;
using MissingInputDeviceInfo = OBMENIA.Core.Abstractions.MissingInputDeviceInfo;
using Jingle = OBMENIA.Core.Domain.Entities.Jingle;
using JingleTargetType = OBMENIA.Core.Domain.Enums.JingleTargetType;
using JingleStateChangedEvent = OBMENIA.Core.Events.JingleStateChangedEvent;
using TtsProviderType = OBMENIA.Core.Domain.Enums.TtsProviderType;
using TtsVoice = OBMENIA.Core.Domain.ValueObjects.TtsVoice;
using TtsSynthesisRequest = OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest;
using TtsSynthesisResult = OBMENIA.Core.Domain.ValueObjects.TtsSynthesisResult;
using EqPreset = OBMENIA.Core.Domain.Entities.EqPreset;
using CompressorPreset = OBMENIA.Core.Domain.Entities.CompressorPreset;
using PresetStore = OBMENIA.Core.Domain.Entities.PresetStore;
using User = OBMENIA.Core.Domain.Entities.User;
using WorkspaceAssignment = OBMENIA.Core.Domain.Entities.WorkspaceAssignment;
using AuthSession = OBMENIA.Core.Domain.Entities.AuthSession;
using UserRole = OBMENIA.Core.Domain.Enums.UserRole;
using VolumeScale = OBMENIA.Core.Domain.Enums.VolumeScale;
using ZoneKind = OBMENIA.Core.Domain.Enums.ZoneKind;
using TaskExecutedEvent = OBMENIA.Core.Events.TaskExecutedEvent;
using TaskStateChangedEvent = OBMENIA.Core.Events.TaskStateChangedEvent;
using LibraryUpdatedEvent = OBMENIA.Core.Events.LibraryUpdatedEvent;
using LibraryScanProgressEvent = OBMENIA.Core.Events.LibraryScanProgressEvent;
using LibraryScanCompletedEvent = OBMENIA.Core.Events.LibraryScanCompletedEvent;
using PlaylistChangedEvent = OBMENIA.Core.Events.PlaylistChangedEvent;
using WorkspaceChangedEvent = OBMENIA.Core.Events.WorkspaceChangedEvent;
using SettingsChangedEvent = OBMENIA.Core.Events.SettingsChangedEvent;
using StreamZoneStatusChangedEvent = OBMENIA.Core.Events.StreamZoneStatusChangedEvent;
using InternetStatusChangedEvent = OBMENIA.Core.Events.InternetStatusChangedEvent;
using LicenseStatusChangedEvent = OBMENIA.Core.Events.LicenseStatusChangedEvent;
using UkraineAlarmStatusChangedEvent = OBMENIA.Core.Events.UkraineAlarmStatusChangedEvent;
using AudioDeviceAlertEvent = OBMENIA.Core.Events.AudioDeviceAlertEvent;
using PlayerAlertEvent = OBMENIA.Core.Events.PlayerAlertEvent;
using TaskExecutionLog = OBMENIA.Core.Domain.Entities.TaskExecutionLog;
using SchedulerStatus = OBMENIA.Core.Abstractions.SchedulerStatus;
using MediaFile = OBMENIA.Core.Domain.Entities.MediaFile;
using LibraryFolder = OBMENIA.Core.Domain.Entities.LibraryFolder;
using LibrarySearchFilter = OBMENIA.Core.Abstractions.LibrarySearchFilter;
using LibrarySortColumn = OBMENIA.Core.Abstractions.LibrarySortColumn;

namespace OBMENIA.Core.Serialization
{
    /// <summary>
    /// System.Text.Json source-generated context for all domain entities.
    /// Required for Native AOT compatibility — eliminates runtime reflection.
    /// </summary>
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    // Entities
    [JsonSerializable(typeof(Device))]
    [JsonSerializable(typeof(InputDevice))]
    [JsonSerializable(typeof(Zone))]
    [JsonSerializable(typeof(ZoneDefinition))]
    [JsonSerializable(typeof(Player))]
    [JsonSerializable(typeof(Playlist))]
    [JsonSerializable(typeof(Track))]
    [JsonSerializable(typeof(ScheduledTask))]
    [JsonSerializable(typeof(Workspace))]
    [JsonSerializable(typeof(WindowState))]
    [JsonSerializable(typeof(UiState))]
    [JsonSerializable(typeof(Dictionary<Guid, string>))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(AppSettings))]
    [JsonSerializable(typeof(List<string>))]
    // Value objects
    [JsonSerializable(typeof(AudioFormat))]
    [JsonSerializable(typeof(Duration))]
    [JsonSerializable(typeof(Level))]
    [JsonSerializable(typeof(Frequency))]
    [JsonSerializable(typeof(EqualizerSettings))]
    [JsonSerializable(typeof(CompressorSettings))]
    [JsonSerializable(typeof(AgcSettings))]
    [JsonSerializable(typeof(StreamZoneSettings))]
    [JsonSerializable(typeof(PlaybackState))]
    [JsonSerializable(typeof(StopReason))]
    [JsonSerializable(typeof(PlaybackMode))]
    [JsonSerializable(typeof(SourceType))]
    [JsonSerializable(typeof(ProcessAttachmentState))]
    [JsonSerializable(typeof(ProcessAttachmentState?))]
    [JsonSerializable(typeof(AirPlaySessionState))]
    [JsonSerializable(typeof(AirPlaySessionState?))]
    [JsonSerializable(typeof(TriggerType))]
    [JsonSerializable(typeof(ActionType))]
    [JsonSerializable(typeof(UserRole))]
    [JsonSerializable(typeof(VolumeScale))]
    [JsonSerializable(typeof(ZoneKind))]
    [JsonSerializable(typeof(StreamCodec))]
    [JsonSerializable(typeof(StreamState))]
    [JsonSerializable(typeof(Prayer))]
    [JsonSerializable(typeof(PrayerCalculationMethod))]
    [JsonSerializable(typeof(AsrMethod))]
    [JsonSerializable(typeof(HighLatitudeRule))]
    [JsonSerializable(typeof(AirAlertBecomes))]
    [JsonSerializable(typeof(AirAlertTriggerConfig))]
    // Event types
    [JsonSerializable(typeof(DomainEvent))]
    [JsonSerializable(typeof(PlayerStateChangedEvent))]
    [JsonSerializable(typeof(PlayerFailoverChangedEvent))]
    [JsonSerializable(typeof(ProcessAttachmentChangedEvent))]
    [JsonSerializable(typeof(AirPlaySessionChangedEvent))]
    [JsonSerializable(typeof(SoundMachineSessionChangedEvent))]
    [JsonSerializable(typeof(SoundMachineSessionState))]
    [JsonSerializable(typeof(SoundMachineSourceKind))]
    [JsonSerializable(typeof(PlayerVolumeChangedEvent))]
    [JsonSerializable(typeof(ZoneVolumeChangedEvent))]
    [JsonSerializable(typeof(RoutingChangedEvent))]
    [JsonSerializable(typeof(DuckingChangedEvent))]
    [JsonSerializable(typeof(LevelUpdateEvent))]
    [JsonSerializable(typeof(AudioLevel))]
    [JsonSerializable(typeof(AgcReading))]
    [JsonSerializable(typeof(IReadOnlyDictionary<string, AgcReading>))]
    [JsonSerializable(typeof(Dictionary<string, AudioLevel>))]
    [JsonSerializable(typeof(IReadOnlyDictionary<string, AudioLevel>))]
    [JsonSerializable(typeof(List<Device>))]
    [JsonSerializable(typeof(List<InputDevice>))]
    [JsonSerializable(typeof(List<Zone>))]
    [JsonSerializable(typeof(ZoneDefinition[]))]
    [JsonSerializable(typeof(List<ZoneDefinition>))]
    [JsonSerializable(typeof(List<Player>))]
    [JsonSerializable(typeof(List<Playlist>))]
    [JsonSerializable(typeof(List<Track>))]
    [JsonSerializable(typeof(List<ScheduledTask>))]
    [JsonSerializable(typeof(Dictionary<Guid, HashSet<Guid>>))]
    [JsonSerializable(typeof(Dictionary<Guid, (float, float)>))]
    [JsonSerializable(typeof(HashSet<Guid>))]
    [JsonSerializable(typeof(WorkspaceInfo))]
    [JsonSerializable(typeof(RestoreMismatchInfo))]
    [JsonSerializable(typeof(MissingZoneInfo))]
    [JsonSerializable(typeof(List<MissingZoneInfo>))]
    [JsonSerializable(typeof(MissingInputDeviceInfo))]
    [JsonSerializable(typeof(List<MissingInputDeviceInfo>))]
    [JsonSerializable(typeof(Jingle))]
    [JsonSerializable(typeof(List<Jingle>))]
    [JsonSerializable(typeof(JingleTargetType))]
    [JsonSerializable(typeof(JingleStateChangedEvent))]
    [JsonSerializable(typeof(TtsProviderType))]
    [JsonSerializable(typeof(TtsVoice))]
    [JsonSerializable(typeof(TtsVoice[]))]
    [JsonSerializable(typeof(List<TtsVoice>))]
    [JsonSerializable(typeof(TtsSynthesisRequest))]
    [JsonSerializable(typeof(TtsSynthesisResult))]
    [JsonSerializable(typeof(EqPreset))]
    [JsonSerializable(typeof(List<EqPreset>))]
    [JsonSerializable(typeof(CompressorPreset))]
    [JsonSerializable(typeof(List<CompressorPreset>))]
    [JsonSerializable(typeof(PresetStore))]
    [JsonSerializable(typeof(User))]
    [JsonSerializable(typeof(List<User>))]
    [JsonSerializable(typeof(WorkspaceAssignment))]
    [JsonSerializable(typeof(List<WorkspaceAssignment>))]
    [JsonSerializable(typeof(AuthSession))]
    [JsonSerializable(typeof(TaskExecutedEvent))]
    [JsonSerializable(typeof(TaskStateChangedEvent))]
    [JsonSerializable(typeof(LibraryUpdatedEvent))]
    [JsonSerializable(typeof(LibraryScanProgressEvent))]
    [JsonSerializable(typeof(LibraryScanCompletedEvent))]
    [JsonSerializable(typeof(PlaylistChangedEvent))]
    [JsonSerializable(typeof(WorkspaceChangedEvent))]
    [JsonSerializable(typeof(SettingsChangedEvent))]
    [JsonSerializable(typeof(StreamZoneStatusChangedEvent))]
    [JsonSerializable(typeof(InternetStatusChangedEvent))]
    [JsonSerializable(typeof(LicenseStatusChangedEvent))]
    [JsonSerializable(typeof(UkraineAlarmStatusChangedEvent))]
    [JsonSerializable(typeof(AudioDeviceAlertEvent))]
    [JsonSerializable(typeof(PlayerAlertEvent))]
    // Log types
    [JsonSerializable(typeof(TaskExecutionLog))]
    [JsonSerializable(typeof(List<TaskExecutionLog>))]
    [JsonSerializable(typeof(SchedulerStatus))]
    [JsonSerializable(typeof(MediaFile))]
    [JsonSerializable(typeof(List<MediaFile>))]
    [JsonSerializable(typeof(LibraryFolder))]
    [JsonSerializable(typeof(List<LibraryFolder>))]
    [JsonSerializable(typeof(LibrarySearchFilter))]
    [JsonSerializable(typeof(LibrarySortColumn))]
    [JsonSerializable(typeof(List<Guid>))]
    // Primitive types
    [JsonSerializable(typeof(DateTimeOffset))]
    [JsonSerializable(typeof(DateTimeOffset?))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public partial class ObmeniaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Writes one StreamZoneSettings as a JSON object, with keys taken from the PropName_
        // members in a fixed order: Codec, BitrateKbps, ServerEnabled, ServerPort, CastEnabled,
        // CastUrl, CastPort, CastMount, CastPassword, StationName and SendMetadata last.
        private void StreamZoneSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::OBMENIA.Core.Domain.ValueObjects.StreamZoneSettings? value)
        {
            // A null settings object becomes the JSON literal null instead of an object, so
            // callers can hand over a missing value without checking it first.
            if (value == null)
            {
                writer.WriteNullValue();
                // Returning before WriteStartObject keeps the writer balanced, because an object
                // start without its matching end would leave the output unfinished.
                return;
            }

            // This WriteStartObject is paired with the WriteEndObject at the end, so any new field
            // must be written between the two.
            writer.WriteStartObject();
            // The codec key is written on its own because its value comes from a separate
            // serializer call, not from a Write helper that takes name and value together.
            writer.WritePropertyName(PropName_codec);
            // Codec is handed to JsonSerializer together with this context's StreamCodec metadata
            // member, so its JSON form follows that metadata and the options rather than being
            // fixed here.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Codec, StreamCodec);
            // Value-type fields such as BitrateKbps, ServerEnabled and ServerPort are always
            // written, even when zero or false, since the null-omission rule cannot apply to them.
            writer.WriteNumber(PropName_bitrateKbps, value.BitrateKbps);
            writer.WriteBoolean(PropName_serverEnabled, value.ServerEnabled);
            writer.WriteNumber(PropName_serverPort, value.ServerPort);
            writer.WriteBoolean(PropName_castEnabled, value.CastEnabled);
            // Each string property is read once into a local so that the null check and the write
            // use the same value.
            string? castUrl = value.CastUrl;
            // A null CastUrl leaves its key out entirely rather than writing a null value, which
            // matches the WhenWritingNull default declared on this context; an empty string is not
            // null and is still written.
            if (castUrl != null)
            {
                writer.WriteString(PropName_castUrl, castUrl);
            }

            // CastPort is written unconditionally between the optional cast strings, so the
            // relative order of whichever keys are present never changes.
            writer.WriteNumber(PropName_castPort, value.CastPort);
            string? castMount = value.CastMount;
            // CastMount follows the same rule as CastUrl and appears only when it is non-null.
            if (castMount != null)
            {
                writer.WriteString(PropName_castMount, castMount);
            }

            string? castPassword = value.CastPassword;
            // CastPassword follows the same null rule as the other optional cast strings.
            if (castPassword != null)
            {
                writer.WriteString(PropName_castPassword, castPassword);
            }

            string? stationName = value.StationName;
            // StationName is the last optional string: with all four optional strings set the
            // object has eleven keys, and with all four null it has seven.
            if (stationName != null)
            {
                writer.WriteString(PropName_stationName, stationName);
            }

            // SendMetadata is always the final key, and closing the object after it completes the
            // single value this handler writes.
            writer.WriteBoolean(PropName_sendMetadata, value.SendMetadata);
            writer.WriteEndObject();
        }


        // Gives the metadata for TtsSynthesisRequest, fetching it through Options.GetTypeInfo on
        // first use and keeping it in _TtsSynthesisRequest so that later reads return the same
        // instance.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest> TtsSynthesisRequest
        {
            // The ??= calls GetTypeInfo only while the cached field is null, and the cast expects
            // the options to return metadata typed for TtsSynthesisRequest, throwing
            // InvalidCastException if they do not.
            get => _TtsSynthesisRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest>)Options.GetTypeInfo(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest));
        }

        // Builds TtsSynthesisRequest metadata for the given options. The result is either the info
        // tied to a converter registered at run time, or object metadata assembled from the
        // creator, the property list and the serialize handler.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest> Create_TtsSynthesisRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a custom converter for TtsSynthesisRequest, that converter's
            // info is used as it is and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest> jsonTypeInfo))
            {
                // Bundles the delegates the library uses for this type.
                // PropertyMetadataInitializer ignores its argument and uses the captured options,
                // and SerializeHandler lets writing go through
                // TtsSynthesisRequestSerializeHandler.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest>
                {
                    // With ObjectCreator null there is no parameterless path, so reading goes
                    // through ObjectWithParameterizedConstructorCreator, which builds the request
                    // in one object initializer. Its argument slots are fixed as args[0] Text,
                    // args[1] Provider, args[2] VoiceId, args[3] Rate unboxed as float and args[4]
                    // OutputPath, so the parameter descriptions from
                    // TtsSynthesisRequestCtorParamInit must follow that order.
                    // ConstructorAttributeProviderFactory finds the parameterless constructor by
                    // reflection when attributes are asked for.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest { Text = ((string)args[0]), Provider = ((string)args[1]), VoiceId = ((string)args[2]), Rate = ((float)args[3]), OutputPath = ((string)args[4]) },
                    PropertyMetadataInitializer = _ => TtsSynthesisRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = TtsSynthesisRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, [], null),
                    SerializeHandler = TtsSynthesisRequestSerializeHandler
                };

                // CreateObjectInfo turns these values into the JsonTypeInfo that the library uses
                // for both reading and writing with these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);


                // A null NumberHandling sets no rule for this type, so numbers such as Rate follow
                // whatever number handling the options carry.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, including the converter path, so the returned info
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Describes the five TtsSynthesisRequest properties in a fixed order: Text, Provider,
        // VoiceId, Rate and OutputPath. Each one is built from a JsonPropertyInfoValues record and
        // turned into a JsonPropertyInfo for the given options.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TtsSynthesisRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size matches the five entries filled below, so adding a property means
            // growing this size and filling another index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // PropertyName holds the CLR name, and because JsonPropertyName is null the camelCase
            // policy of this context produces the JSON key, so Text is read and written as text.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // The Setter throws InvalidOperationException because Text is init-only, so its
                // value reaches the object through the parameterized creator instead of being set
                // after construction. IgnoreCondition null defers to the WhenWritingNull default.
                // AttributeProviderFactory finds the property by reflection, and the
                // null-forgiving operator assumes the property exists.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest)obj).Text,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest).GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)!
            };
            // CreatePropertyInfo binds this description to the options, which supply the naming
            // and the converter for the string value.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking the getter and setter non-nullable means that, where the options enforce
            // nullable annotations, a null Text is rejected on write or read; without that setting
            // the flags change nothing.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Provider is described in the same way as Text, and the camelCase policy turns its
            // JSON key into provider.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // As with Text, assigning Provider after construction throws, so it is filled only
                // through args[1] of the creator.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest)obj).Provider,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Provider",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest).GetProperty("Provider", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)!
            };
            // Provider takes index 1 in the property list, directly after Text.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Provider gets the same non-nullable marking as Text.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // VoiceId follows the same pattern; camelCase lowers only the leading capital, so the
            // key is voiceId, not voiceid.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // The throwing setter again means VoiceId reaches a new request only through
                // args[2] of the creator.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest)obj).VoiceId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VoiceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest).GetProperty("VoiceId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)!
            };
            // VoiceId is stored at index 2 and, like the other strings, is marked non-nullable.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // Rate is the only value-type property here, so it is described with
            // JsonPropertyInfoValues<float>, and its JSON key is rate.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                // Rate also has a throwing setter; on read, the creator unboxes args[3] with a
                // float cast.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest)obj).Rate,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest).GetProperty("Rate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(float), [], null)!
            };
            // No IsGetNullable or IsSetNullable lines follow for Rate, since a float can never
            // hold null.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // OutputPath is the last entry in the list and is read and written under the key
            // outputPath.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // Like the other properties, OutputPath is init-only, so its setter throws and
                // args[4] of the creator supplies its value.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest),
                Converter = null,
                Getter = static obj => ((global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest)obj).OutputPath,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputPath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest).GetProperty("OutputPath", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)!
            };
            // Index 4 is the last slot of the five-element array, and OutputPath is marked
            // non-nullable like the other strings.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // The library sees the properties in the order of the returned array: Text, Provider,
            // VoiceId, Rate, OutputPath.
            return properties;
        }
    }
}
