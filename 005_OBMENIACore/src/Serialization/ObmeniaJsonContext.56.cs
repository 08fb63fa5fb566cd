/*
 * Declares a System.Text.Json source-generation context that builds serialization metadata at
 * compile time for the application's entities, value objects, enums, domain events, repository
 * collections, snapshot shapes, presets, auth, scheduler and media library types. Callers hand
 * this context, or one of its generated per-type properties, to JsonSerializer, so reads and
 * writes don't use runtime reflection. A type missing from the attribute list has no metadata
 * here, and serializing it through this context throws NotSupportedException. Each closed generic
 * or array shape, such as List<Device> or ZoneDefinition[], is a distinct type and needs its own
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using VolumeScale = OBMENIA.Core.Domain.Enums.VolumeScale;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Serialization;

// These options apply to every listed type: output is indented, property names become camelCase,
// and null-valued members are left out when writing, so a missing key on read leaves the default
// value. IncludeFields is what makes the ValueTuple in Dictionary<Guid, (float Target, float
// VolumeDb)> serialize at all. Tuple element names exist only at compile time, so that JSON
// carries keys "item1" and "item2" rather than "target" and "volumeDb". No enum converter is set
// here. Changing the naming policy renames every key, and JSON written under the old names won't
// bind back onto the same members.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    IncludeFields = true)]

// Domain entities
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

// Other types used in serialization
[JsonSerializable(typeof(Dictionary<Guid, string>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(List<string>))]

// Value objects
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.AudioFormat))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.Duration))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.Level))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.Frequency))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.EqualizerSettings))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.CompressorSettings))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.AgcSettings))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.StreamZoneSettings))]

// Enums
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.PlaybackState))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.StopReason))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.PlaybackMode))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.SourceType))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.ProcessAttachmentState))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.ProcessAttachmentState?))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.AirPlaySessionState))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.AirPlaySessionState?))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.TriggerType))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.ActionType))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.UserRole))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.VolumeScale))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.ZoneKind))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.StreamCodec))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.StreamState))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.Prayer))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.PrayerCalculationMethod))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.AsrMethod))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.HighLatitudeRule))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.AirAlertBecomes))]
[JsonSerializable(typeof(AirAlertTriggerConfig))]

// Domain Event types
[JsonSerializable(typeof(DomainEvent))]
[JsonSerializable(typeof(PlayerStateChangedEvent))]
[JsonSerializable(typeof(PlayerFailoverChangedEvent))]
[JsonSerializable(typeof(ProcessAttachmentChangedEvent))]
[JsonSerializable(typeof(AirPlaySessionChangedEvent))]
[JsonSerializable(typeof(SoundMachineSessionChangedEvent))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.SoundMachineSessionState))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.SoundMachineSourceKind))]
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

// Collection types passed to repositories
[JsonSerializable(typeof(List<Device>))]
[JsonSerializable(typeof(List<InputDevice>))]
[JsonSerializable(typeof(List<Zone>))]
[JsonSerializable(typeof(ZoneDefinition[]))]
[JsonSerializable(typeof(List<ZoneDefinition>))]
[JsonSerializable(typeof(List<Player>))]
[JsonSerializable(typeof(List<Playlist>))]
[JsonSerializable(typeof(List<Track>))]
[JsonSerializable(typeof(List<ScheduledTask>))]

// Snapshot/sidecar shapes
[JsonSerializable(typeof(Dictionary<Guid, HashSet<Guid>>))]
[JsonSerializable(typeof(Dictionary<Guid, (float Target, float VolumeDb)>))]
[JsonSerializable(typeof(HashSet<Guid>))]
[JsonSerializable(typeof(WorkspaceInfo))]
[JsonSerializable(typeof(RestoreMismatchInfo))]
[JsonSerializable(typeof(MissingZoneInfo))]
[JsonSerializable(typeof(List<MissingZoneInfo>))]
[JsonSerializable(typeof(MissingInputDeviceInfo))]
[JsonSerializable(typeof(List<MissingInputDeviceInfo>))]

// Jingle types
[JsonSerializable(typeof(Jingle))]
[JsonSerializable(typeof(List<Jingle>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.JingleTargetType))]
[JsonSerializable(typeof(JingleStateChangedEvent))]

// TTS Voices value objects
[JsonSerializable(typeof(OBMENIA.Core.Domain.Enums.TtsProviderType))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsVoice))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsVoice[]))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.ValueObjects.TtsVoice>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.ValueObjects.TtsSynthesisResult))]

// EQ and compressor presets
[JsonSerializable(typeof(EqPreset))]
[JsonSerializable(typeof(List<EqPreset>))]
[JsonSerializable(typeof(CompressorPreset))]
[JsonSerializable(typeof(List<CompressorPreset>))]
[JsonSerializable(typeof(PresetStore))]

// Auth module types
[JsonSerializable(typeof(User))]
[JsonSerializable(typeof(List<User>))]
[JsonSerializable(typeof(WorkspaceAssignment))]
[JsonSerializable(typeof(List<WorkspaceAssignment>))]
[JsonSerializable(typeof(AuthSession))]

// Scheduler event types
[JsonSerializable(typeof(TaskExecutedEvent))]
[JsonSerializable(typeof(TaskStateChangedEvent))]
[JsonSerializable(typeof(TaskExecutionLog))]
[JsonSerializable(typeof(List<TaskExecutionLog>))]
[JsonSerializable(typeof(SchedulerStatus))]

// Library / Media Library
[JsonSerializable(typeof(MediaFile))]
[JsonSerializable(typeof(List<MediaFile>))]
[JsonSerializable(typeof(LibraryFolder))]
[JsonSerializable(typeof(List<LibraryFolder>))]
[JsonSerializable(typeof(LibrarySearchFilter))]
[JsonSerializable(typeof(LibrarySortColumn))]
[JsonSerializable(typeof(List<Guid>))]
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(DateTimeOffset?))]

// Library event types
[JsonSerializable(typeof(LibraryUpdatedEvent))]
[JsonSerializable(typeof(LibraryScanProgressEvent))]
[JsonSerializable(typeof(LibraryScanCompletedEvent))]

// Domain event types (Phase 1)
[JsonSerializable(typeof(PlaylistChangedEvent))]
[JsonSerializable(typeof(WorkspaceChangedEvent))]
[JsonSerializable(typeof(SettingsChangedEvent))]

// Status and alert event types
[JsonSerializable(typeof(StreamZoneStatusChangedEvent))]
[JsonSerializable(typeof(InternetStatusChangedEvent))]
[JsonSerializable(typeof(LicenseStatusChangedEvent))]
[JsonSerializable(typeof(UkraineAlarmStatusChangedEvent))]
[JsonSerializable(typeof(AudioDeviceAlertEvent))]
[JsonSerializable(typeof(PlayerAlertEvent))]
public partial class ObmeniaJsonContext : JsonSerializerContext
{
}
