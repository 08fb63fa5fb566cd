using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

/// <summary>
/// AOT-compatible System.Text.Json serialization context for OBMENIA domain types,
/// settings, presets and events.
///
/// <para>
/// Used instead of reflection-based serialization wherever domain objects
/// must be serialized and deserialized without runtime reflection.
/// </para>
///
/// <para>
/// Register this context once at application startup:
/// </para>
/// <code>
/// var serializerOptions = new JsonSerializerOptions
/// {
///     TypeInfoResolver = ObmeniaJsonContext.Default
/// };
/// </code>
/// </summary>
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
[JsonSerializable(typeof(Dictionary<Guid, (float Left, float Right)>))]
[JsonSerializable(typeof(HashSet<Guid>))]
[JsonSerializable(typeof(WorkspaceInfo))]
[JsonSerializable(typeof(RestoreMismatchInfo))]
[JsonSerializable(typeof(MissingZoneInfo))]
[JsonSerializable(typeof(List<MissingZoneInfo>))]
[JsonSerializable(typeof(MissingInputDeviceInfo))]
[JsonSerializable(typeof(List<MissingInputDeviceInfo>))]
// Jingles
[JsonSerializable(typeof(Jingle))]
[JsonSerializable(typeof(List<Jingle>))]
[JsonSerializable(typeof(JingleTargetType))]
[JsonSerializable(typeof(JingleStateChangedEvent))]
// TTS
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
// Scheduler events and reports.
[JsonSerializable(typeof(TaskExecutedEvent))]
[JsonSerializable(typeof(TaskStateChangedEvent))]
[JsonSerializable(typeof(TaskExecutionLog))]
[JsonSerializable(typeof(List<TaskExecutionLog>))]
[JsonSerializable(typeof(SchedulerStatus))]
// Library service.
[JsonSerializable(typeof(MediaFile))]
[JsonSerializable(typeof(List<MediaFile>))]
[JsonSerializable(typeof(LibraryFolder))]
[JsonSerializable(typeof(List<LibraryFolder>))]
[JsonSerializable(typeof(LibrarySearchFilter))]
[JsonSerializable(typeof(LibrarySortColumn))]
[JsonSerializable(typeof(AuthSession))]
[JsonSerializable(typeof(List<Guid>))]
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
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(DateTimeOffset?))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    IncludeFields = true)]
public partial class ObmeniaJsonContext : JsonSerializerContext;
