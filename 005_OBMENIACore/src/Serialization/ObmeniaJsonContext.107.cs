using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

// Source-generated JSON serializer context. AOT/trim-safe; avoids the
// reflection-based serializer.
// Register every DTO that crosses a wire or lives in a storage file.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
// AirPlay session state.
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
// AirAlert feature
[JsonSerializable(typeof(AirAlertBecomes))]
[JsonSerializable(typeof(AirAlertTriggerConfig))]
// Agent transport — DomainEvent is the base of the event types below.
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
// Level dictionaries keyed by string.
[JsonSerializable(typeof(Dictionary<string, AudioLevel>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, AudioLevel>))]
// Collections seen in agent DTOs (devices inventory, zone list).
[JsonSerializable(typeof(List<Device>))]
[JsonSerializable(typeof(List<InputDevice>))]
[JsonSerializable(typeof(List<Zone>))]
// Zone-config graph types.
[JsonSerializable(typeof(ZoneDefinition[]))]
[JsonSerializable(typeof(List<ZoneDefinition>))]
[JsonSerializable(typeof(List<Player>))]
[JsonSerializable(typeof(List<Playlist>))]
[JsonSerializable(typeof(List<Track>))]
[JsonSerializable(typeof(List<ScheduledTask>))]
// Workspace — routing and ducking maps.
[JsonSerializable(typeof(Dictionary<Guid, HashSet<Guid>>))]
[JsonSerializable(typeof(Dictionary<Guid, (float, float)>))]
[JsonSerializable(typeof(HashSet<Guid>))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.WorkspaceInfo))]
// Restore mismatch preview and missing devices.
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.RestoreMismatchInfo))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.MissingZoneInfo))]
[JsonSerializable(typeof(List<OBMENIA.Core.Abstractions.MissingZoneInfo>))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.MissingInputDeviceInfo))]
[JsonSerializable(typeof(List<OBMENIA.Core.Abstractions.MissingInputDeviceInfo>))]
// Jingles — resources + state-change events.
[JsonSerializable(typeof(Jingle))]
[JsonSerializable(typeof(List<Jingle>))]
[JsonSerializable(typeof(JingleTargetType))]
[JsonSerializable(typeof(JingleStateChangedEvent))]
// TTS — voice catalog + synthesis DTOs.
[JsonSerializable(typeof(TtsProviderType))]
[JsonSerializable(typeof(TtsVoice))]
[JsonSerializable(typeof(TtsVoice[]))]
[JsonSerializable(typeof(List<TtsVoice>))]
[JsonSerializable(typeof(TtsSynthesisRequest))]
[JsonSerializable(typeof(TtsSynthesisResult))]
// EQ / Compressor presets.
[JsonSerializable(typeof(EqPreset))]
[JsonSerializable(typeof(List<EqPreset>))]
[JsonSerializable(typeof(CompressorPreset))]
[JsonSerializable(typeof(List<CompressorPreset>))]
[JsonSerializable(typeof(PresetStore))]
// Auth — users, workspace assignments and sessions.
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.User))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.Entities.User>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.WorkspaceAssignment))]
[JsonSerializable(typeof(List<OBMENIA.Core.Domain.Entities.WorkspaceAssignment>))]
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.AuthSession))]
// Scheduler events.
[JsonSerializable(typeof(TaskExecutedEvent))]
[JsonSerializable(typeof(TaskStateChangedEvent))]
// Library indexing and other change events.
[JsonSerializable(typeof(LibraryUpdatedEvent))]
[JsonSerializable(typeof(LibraryScanProgressEvent))]
[JsonSerializable(typeof(LibraryScanCompletedEvent))]
[JsonSerializable(typeof(PlaylistChangedEvent))]
[JsonSerializable(typeof(WorkspaceChangedEvent))]
[JsonSerializable(typeof(SettingsChangedEvent))]
[JsonSerializable(typeof(StreamZoneStatusChangedEvent))]
[JsonSerializable(typeof(InternetStatusChangedEvent))]
// license status
[JsonSerializable(typeof(LicenseStatusChangedEvent))]
// Ukraine alarm status
[JsonSerializable(typeof(UkraineAlarmStatusChangedEvent))]
// device disconnect / player error alerts
[JsonSerializable(typeof(AudioDeviceAlertEvent))]
[JsonSerializable(typeof(PlayerAlertEvent))]
[JsonSerializable(typeof(TaskExecutionLog))]
[JsonSerializable(typeof(List<TaskExecutionLog>))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.SchedulerStatus))]
[JsonSerializable(typeof(MediaFile))]
[JsonSerializable(typeof(List<MediaFile>))]
[JsonSerializable(typeof(LibraryFolder))]
[JsonSerializable(typeof(List<LibraryFolder>))]
// Library search filter + sort.
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.LibrarySearchFilter))]
[JsonSerializable(typeof(OBMENIA.Core.Abstractions.LibrarySortColumn))]
[JsonSerializable(typeof(List<Guid>))]
[JsonSerializable(typeof(DateTimeOffset?))]
[JsonSerializable(typeof(DateTimeOffset))]
public partial class ObmeniaJsonContext : JsonSerializerContext;
