/*
 * Declares a System.Text.Json source-generated serializer context. The generator fills in this
 * partial class at compile time with serialization metadata for every type named in a
 * JsonSerializable attribute, so JSON reading and writing through this context needs no runtime
 * reflection. Types serialized through this context need their own entry, including the
 * collection, array and nullable forms listed separately. The option values on the class attribute
 * apply to every registered type. Callers hand the context, or one of its generated type-info
 * properties, to JsonSerializer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

// WriteIndented makes the output multi-line and indented. The camel-case policy renames members on
// both write and read, so a property MainWindow appears in the JSON as "mainWindow".
// WhenWritingNull leaves null-valued members out of the output, and on reading such a member keeps
// whatever value the object had before deserialization. IncludeFields makes public fields
// serialize as well as properties. The value-tuple dictionary registered below depends on this:
// the elements of a tuple such as (float, float) are the public fields Item1 and Item2, and they
// are only written or read when fields are included.
[JsonSourceGenerationOptions(
    WriteIndented  = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    IncludeFields = true)]

/* Entity */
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
[JsonSerializable(typeof(Dictionary<string, string>))] // stored window positions (UiState.MainWindow etc.)
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(List<string>))] // AppSettings.RecentPlaylistFiles
// VO
[JsonSerializable(typeof(AudioFormat))]
[JsonSerializable(typeof(Duration))]
[JsonSerializable(typeof(Level))]
[JsonSerializable(typeof(Frequency))]
// VO (v3.5.0): per-stream DSP — Entity.StreamZone.Settings
[JsonSerializable(typeof(EqualizerSettings))]
[JsonSerializable(typeof(CompressorSettings))]
[JsonSerializable(typeof(AgcSettings))]
[JsonSerializable(typeof(StreamZoneSettings))]
// Enums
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
[JsonSerializable(typeof(ZoneKind))]     // v3.6.0
[JsonSerializable(typeof(StreamCodec))]  // v3.6.0
[JsonSerializable(typeof(StreamState))]  // v3.6.0
// Prayer
[JsonSerializable(typeof(Prayer))]
[JsonSerializable(typeof(PrayerCalculationMethod))]
[JsonSerializable(typeof(AsrMethod))]
[JsonSerializable(typeof(HighLatitudeRule))]
[JsonSerializable(typeof(AirAlertBecomes))]
[JsonSerializable(typeof(AirAlertTriggerConfig))]
// SourceGen trimmer IL2026: without explicit registration of polymorphic DomainEvent members,
// serialization via DomainEvent base type would fail at runtime in publish builds.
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
[JsonSerializable(typeof(AudioLevel))]                                  // LevelUpdateEvent.PlayerLevels entry
[JsonSerializable(typeof(AgcReading))]                                  // LevelUpdateEvent.PlayerAgc entry (v7.3.0)
[JsonSerializable(typeof(IReadOnlyDictionary<string, AgcReading>))]     // LevelUpdateEvent.PlayerAgc (v7.3.0)
[JsonSerializable(typeof(Dictionary<string, AudioLevel>))]              // LevelUpdateEvent.PlayerLevels (concrete type)
[JsonSerializable(typeof(IReadOnlyDictionary<string, AudioLevel>))]     // LevelUpdateEvent.PlayerLevels (interface)
// Collections
[JsonSerializable(typeof(List<Device>))]
[JsonSerializable(typeof(List<InputDevice>))]
[JsonSerializable(typeof(List<Zone>))]
[JsonSerializable(typeof(ZoneDefinition[]))]
[JsonSerializable(typeof(List<ZoneDefinition>))]
[JsonSerializable(typeof(List<Player>))]
[JsonSerializable(typeof(List<Playlist>))]
[JsonSerializable(typeof(List<Track>))]
[JsonSerializable(typeof(List<ScheduledTask>))]
[JsonSerializable(typeof(Dictionary<Guid, HashSet<Guid>>))]   // DuckingDataSnapshot.Rules
[JsonSerializable(typeof(Dictionary<Guid, (float, float)>))]  // DuckingDataSnapshot.Volumes
[JsonSerializable(typeof(HashSet<Guid>))]                     // DuckingService.GetActiveAmbienceZones
// Abstractions snapshots
[JsonSerializable(typeof(WorkspaceInfo))]
// v2.4.0 — Restore-mismatch payloads + v2.3.0 jingles/TTS/workspace serialization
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

// v2.5.0 — Automation/Library events + configs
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
[JsonSerializable(typeof(SchedulerStatus))]
[JsonSerializable(typeof(MediaFile))]
[JsonSerializable(typeof(List<MediaFile>))]
[JsonSerializable(typeof(LibraryFolder))]
[JsonSerializable(typeof(List<LibraryFolder>))]
[JsonSerializable(typeof(LibrarySearchFilter))]
[JsonSerializable(typeof(LibrarySortColumn))]

/* Полезное */
[JsonSerializable(typeof(List<Guid>))]
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(DateTimeOffset?))]

public partial class ObmeniaJsonContext : JsonSerializerContext { }
