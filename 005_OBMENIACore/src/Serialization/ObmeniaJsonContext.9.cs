/*
 * Declares a System.Text.Json source-generated serializer context covering the application's
 * entities, value objects, enums, domain events, scheduler and library records, and several
 * collection shapes. Each JsonSerializable attribute names a root type, and the source generator
 * emits serialization metadata for it at build time, along with metadata for the types reachable
 * from it. That metadata replaces runtime reflection, and callers reach it through the generated
 * Default instance (for example ObmeniaJsonContext.Default.Device). A type can only be handled
 * through this context if it is listed here or reachable from a listed type. Because of that,
 * concrete shapes such as List<Zone>, ZoneDefinition[], IReadOnlyDictionary<string, AudioLevel>
 * and nullable enums like ProcessAttachmentState? each get their own attribute. The class body is
 * empty and declared partial so that the generated half can supply the members.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using OBMENIA.Core.Events;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Serialization;

// These options apply to every type in the context, so changing any of them changes the JSON
// written for all listed types at once. WriteIndented produces multi-line, indented output rather
// than one compact line, which makes stored files larger. The camelCase policy renames properties
// on write and expects the same names on read, so a property StopReason appears as "stopReason".
// Any JSON written before a naming change would no longer match the property names.
// WhenWritingNull leaves out null-valued properties entirely, so a Track whose nullable property
// is null produces no key for it. On read, that missing key leaves the property at the value the
// type's construction gives it, not an explicit null. Non-nullable value types such as numbers and
// enums are still written even at their default value.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]

// === Entities and Value Objects ===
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
[JsonSerializable(typeof(Dictionary<System.Guid, string>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(AudioFormat))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.Duration))]
[JsonSerializable(typeof(Level))]
[JsonSerializable(typeof(Frequency))]
[JsonSerializable(typeof(EqualizerSettings))]
[JsonSerializable(typeof(CompressorSettings))]
[JsonSerializable(typeof(AgcSettings))]
[JsonSerializable(typeof(StreamZoneSettings))]

// === Domain Enums ===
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

// === Air Alert Trigger ===
[JsonSerializable(typeof(AirAlertTriggerConfig))]

// === Domain Events ===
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

// === Collections ===
[JsonSerializable(typeof(List<Device>))]
[JsonSerializable(typeof(List<InputDevice>))]
[JsonSerializable(typeof(List<Zone>))]
[JsonSerializable(typeof(ZoneDefinition[]))]
[JsonSerializable(typeof(List<ZoneDefinition>))]
[JsonSerializable(typeof(List<Player>))]
[JsonSerializable(typeof(List<Playlist>))]
[JsonSerializable(typeof(List<Track>))]
[JsonSerializable(typeof(List<ScheduledTask>))]
[JsonSerializable(typeof(Dictionary<System.Guid, HashSet<System.Guid>>))]
[JsonSerializable(typeof(Dictionary<System.Guid, (float, float)>))]
[JsonSerializable(typeof(HashSet<System.Guid>))]

// === Workspace Info Type ===
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.WorkspaceInfo))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.RestoreMismatchInfo))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.MissingZoneInfo))]
[JsonSerializable(typeof(List<OBMENIA.Core.Abstractions.MissingZoneInfo>))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.MissingInputDeviceInfo))]
[JsonSerializable(typeof(List<OBMENIA.Core.Abstractions.MissingInputDeviceInfo>))]

// === Jingle Type ===
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.Jingle))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.Entities.Jingle>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.JingleTargetType))]
[JsonSerializable(typeof(OBMENIA.Core.Events.JingleStateChangedEvent))]

// === Domain: TTS ===
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.TtsProviderType))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsVoice))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsVoice[]))]
[JsonSerializable(typeof(System.Collections.Generic.List<OBMENIA.Core.Domain.ValueObjects.TtsVoice>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsSynthesisResult))]

// === Domain: Presets ===
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.EqPreset))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.Entities.EqPreset>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.CompressorPreset))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.Entities.CompressorPreset>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.PresetStore))]

// === Domain: Users/Sessions ===
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.User))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.Entities.User>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.WorkspaceAssignment))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.Entities.WorkspaceAssignment>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.AuthSession))]

// === Events ===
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

// === Scheduler ===
[JsonSerializable(typeof(TaskExecutionLog))]
[JsonSerializable(typeof(List<TaskExecutionLog>))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.SchedulerStatus))]

// === Library ===
[JsonSerializable(typeof(MediaFile))]
[JsonSerializable(typeof(List<MediaFile>))]
[JsonSerializable(typeof(LibraryFolder))]
[JsonSerializable(typeof(List<LibraryFolder>))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.LibrarySearchFilter))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.LibrarySortColumn))]
[JsonSerializable(typeof(List<System.Guid>))]

// === Primitives ===
[JsonSerializable(typeof(System.DateTimeOffset))]
[JsonSerializable(typeof(System.DateTimeOffset?))]
public partial class ObmeniaJsonContext : JsonSerializerContext;
