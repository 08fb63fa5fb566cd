#pragma warning disable CS0618

namespace OBMENIA.Core.Serialization
{
    using global::OBMENIA.Core.Domain.Entities;
    using global::OBMENIA.Core.Domain.Enums;
    using global::OBMENIA.Core.Domain.ValueObjects;
    using global::OBMENIA.Core.Events;
    using System;
    using System.Collections.Generic;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// The source generated JSON serializer context for types in this compilation.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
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
    [JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig))]
    [JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.AirAlertBecomes))]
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
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, (float Master, float Trim)>))]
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
    [JsonSerializable(typeof(DateTimeOffset))]
    [JsonSerializable(typeof(DateTimeOffset?))]
    public partial class ObmeniaJsonContext : JsonSerializerContext
    {
        public JsonTypeInfo<global::OBMENIA.Core.Domain.Enums.PlayerAlertKind> PlayerAlertKind { get; }

        public JsonTypeInfo<global::OBMENIA.Core.Events.PlayerAlertEvent> PlayerAlertEvent { get; }

        public JsonTypeInfo<global::System.DateTime> DateTime { get; }

        public JsonTypeInfo<global::System.Guid> Guid { get; }

        private JsonTypeInfo<global::OBMENIA.Core.Events.PlayerAlertEvent> Create_PlayerAlertEvent(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OBMENIA.Core.Events.PlayerAlertEvent>(options, out JsonTypeInfo<global::OBMENIA.Core.Events.PlayerAlertEvent> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::OBMENIA.Core.Events.PlayerAlertEvent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::OBMENIA.Core.Events.PlayerAlertEvent() { PlayerId = (global::System.Guid)args[0], PlayerName = (string)args[1], Kind = (global::OBMENIA.Core.Domain.Enums.PlayerAlertKind)args[2], EventId = (global::System.Guid)args[3], Timestamp = (global::System.DateTime)args[4] },
                    PropertyMetadataInitializer = _ => PlayerAlertEventPropInit(options),
                    ConstructorParameterMetadataInitializer = PlayerAlertEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => (global::System.Reflection.ICustomAttributeProvider?)typeof(global::OBMENIA.Core.Events.PlayerAlertEvent).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618
