/*
 * Declares a System.Text.Json source-generated serializer context, so the source generator builds
 * serialization metadata at compile time for each listed type rather than reflecting over them at
 * runtime. The listed types are domain entities, value objects, enums, events, collections and
 * runtime-state records. A type serialized through this context must appear in a JsonSerializable
 * attribute. A nullable enum such as ProcessAttachmentState? is a distinct Nullable<T> type, so it
 * gets its own entry. Interface shapes like IReadOnlyDictionary<string, AudioLevel> are listed
 * beside the concrete Dictionary, because metadata is looked up by the exact type requested. The
 * options attribute sets one policy for every registered type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization
{
    // These options apply to every generated type. Output is indented, and property names are
    // written in camelCase, so C# PascalCase members appear as, for example, "zoneId" in the JSON.
    // Null-valued members are left out when writing. When such JSON is read back, the member keeps
    // whatever its constructor or initializer set. IncludeFields makes public fields serialize as
    // well as properties. The (float Left, float Top) tuple needs this, because ValueTuple stores
    // its values in the public fields Item1 and Item2. Element names exist only at compile time,
    // so the JSON keys come out as "item1" and "item2", not "left" and "top".
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = true
    )]

    // --- ROOT ENTITIES ---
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
    [JsonSerializable(typeof(Dictionary<Guid, string>))] // Для User-TimeZones, UI Theme.
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(AppSettings))]
    [JsonSerializable(typeof(List<string>))]

    // --- VALUE OBJECTS ---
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

    // --- EVENTS ---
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

    // --- COLLECTIONS & AGGREGATES ---
    [JsonSerializable(typeof(List<Device>))]
    [JsonSerializable(typeof(List<InputDevice>))]
    [JsonSerializable(typeof(List<Zone>))]
    [JsonSerializable(typeof(ZoneDefinition[]))]
    [JsonSerializable(typeof(List<ZoneDefinition>))]
    [JsonSerializable(typeof(List<Player>))]
    [JsonSerializable(typeof(List<Playlist>))]
    [JsonSerializable(typeof(List<Track>))]
    [JsonSerializable(typeof(List<ScheduledTask>))]

    // For user-zone access assignments in JsonPersistenceHost
    [JsonSerializable(typeof(Dictionary<Guid, HashSet<Guid>>))]
    // For saved window layouts in JsonPersistenceHost
    [JsonSerializable(typeof(Dictionary<Guid, (float Left, float Top)>))]
    [JsonSerializable(typeof(HashSet<Guid>))]

    // --- RUNTIME STATE ---
    [JsonSerializable(typeof(OBMENIA.Core.Abstractions.WorkspaceInfo))]
    [JsonSerializable(typeof(OBMENIA.Core.Abstractions.RestoreMismatchInfo))]
    [JsonSerializable(typeof(OBMENIA.Core.Abstractions.MissingZoneInfo))]
    [JsonSerializable(typeof(List<OBMENIA.Core.Abstractions.MissingZoneInfo>))]
    [JsonSerializable(typeof(OBMENIA.Core.Abstractions.MissingInputDeviceInfo))]
    [JsonSerializable(typeof(List<OBMENIA.Core.Abstractions.MissingInputDeviceInfo>))]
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
    [JsonSerializable(typeof(TaskExecutionLog))]
    [JsonSerializable(typeof(List<TaskExecutionLog>))]
    [JsonSerializable(typeof(OBMENIA.Core.Abstractions.SchedulerStatus))]
    [JsonSerializable(typeof(MediaFile))]
    [JsonSerializable(typeof(List<MediaFile>))]
    [JsonSerializable(typeof(LibraryFolder))]
    [JsonSerializable(typeof(List<LibraryFolder>))]
    [JsonSerializable(typeof(OBMENIA.Core.Abstractions.LibrarySearchFilter))]
    [JsonSerializable(typeof(OBMENIA.Core.Abstractions.LibrarySortColumn))]

    // --- PRIMITIVES (для JsonElement.Deserialize<T>) ---
    [JsonSerializable(typeof(List<Guid>))]
    [JsonSerializable(typeof(DateTimeOffset))]
    [JsonSerializable(typeof(DateTimeOffset?))]
    public partial class ObmeniaJsonContext : JsonSerializerContext
    {
    }
}
