using System.Text.Json.Serialization;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

/// <summary>
/// JSON source-generation context for hot-path serialization (Broadcast event bus,
/// gRPC streaming). Source generation avoids the reflection-based metadata path,
/// which is not available under AOT.
/// Every type you serialize hot-path must be registered here, including List&lt;T&gt;,
/// enums used as record-field types, and any nullable variants of those types.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
// Device-aware management model. Top-level types read and written by the
// device endpoints.
[JsonSerializable(typeof(Device))]
[JsonSerializable(typeof(InputDevice))]
[JsonSerializable(typeof(Zone))]
// Zone definitions and their array/list shapes for the zones REST round-trip.
[JsonSerializable(typeof(ZoneDefinition))]
[JsonSerializable(typeof(ZoneDefinition[]))]
[JsonSerializable(typeof(List<ZoneDefinition>))]
[JsonSerializable(typeof(Player))]
[JsonSerializable(typeof(Playlist))]
[JsonSerializable(typeof(Track))]
[JsonSerializable(typeof(ScheduledTask))]
[JsonSerializable(typeof(Workspace))]
[JsonSerializable(typeof(WindowState))]
[JsonSerializable(typeof(UiState))]
[JsonSerializable(typeof(Dictionary<Guid, string>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
// Shared application settings — JSON API body type on the settings endpoint.
[JsonSerializable(typeof(AppSettings))]
// List<string> — top-level registration; the same CLR type also appears as a
// property type on the User entity (below).
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(AudioFormat))]
[JsonSerializable(typeof(Duration))]
[JsonSerializable(typeof(Level))]
[JsonSerializable(typeof(Frequency))]
[JsonSerializable(typeof(EqualizerSettings))]
[JsonSerializable(typeof(CompressorSettings))]
// AGC settings — auto-gain sub-model nested in StreamZoneSettings.
// AgcReading and AudioLevel — event payloads for gain and level broadcasts.
[JsonSerializable(typeof(AgcSettings))]
[JsonSerializable(typeof(AgcReading))]
[JsonSerializable(typeof(AudioLevel))]
// AudioLevel and AgcReading COLLECTION shapes — Dictionary<string, AudioLevel> as
// PlayerStateChangedEvent.Levels field type, and Dictionary<string, AgcReading> as
// StreamZoneStatusChangedEvent.AgcGains field type. These are hot-path broadcast payloads.
[JsonSerializable(typeof(IReadOnlyDictionary<string, AgcReading>))]
[JsonSerializable(typeof(Dictionary<string, AudioLevel>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, AudioLevel>))]
[JsonSerializable(typeof(StreamZoneSettings))]
// Playback, routing and stream zone wire-protocol enums.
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
// Salat (Prayer Alerts) wire-protocol enums.
[JsonSerializable(typeof(Prayer))]
[JsonSerializable(typeof(PrayerCalculationMethod))]
[JsonSerializable(typeof(AsrMethod))]
[JsonSerializable(typeof(HighLatitudeRule))]
// Air-alert trigger configuration and its payload enum.
[JsonSerializable(typeof(AirAlertBecomes))]
[JsonSerializable(typeof(AirAlertTriggerConfig))]
// Events — outer envelope (Broadcast publish + gRPC stream item).
[JsonSerializable(typeof(DomainEvent))]
// Payload types — every concrete DomainEvent subclass MUST be registered explicitly.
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
// Top-level collection registrations for the domain entities.
[JsonSerializable(typeof(List<Device>))]
[JsonSerializable(typeof(List<InputDevice>))]
[JsonSerializable(typeof(List<Zone>))]
[JsonSerializable(typeof(List<Player>))]
[JsonSerializable(typeof(List<Playlist>))]
[JsonSerializable(typeof(List<Track>))]
[JsonSerializable(typeof(List<ScheduledTask>))]
[JsonSerializable(typeof(Dictionary<Guid, HashSet<Guid>>))]
[JsonSerializable(typeof(Dictionary<Guid, (float Start, float End)>))]
[JsonSerializable(typeof(HashSet<Guid>))]
// Workspace DTOs — recent-workspace info and restore-mismatch reports.
[JsonSerializable(typeof(WorkspaceInfo))]
[JsonSerializable(typeof(RestoreMismatchInfo))]
[JsonSerializable(typeof(MissingZoneInfo))]
[JsonSerializable(typeof(List<MissingZoneInfo>))]
[JsonSerializable(typeof(MissingInputDeviceInfo))]
[JsonSerializable(typeof(List<MissingInputDeviceInfo>))]
// Jingle Player. Top-level wire-shape types — JSON
// round-tripped through UI settings, the Stream Zone page editor
// and the IPC layer.
[JsonSerializable(typeof(Jingle))]
[JsonSerializable(typeof(List<Jingle>))]
[JsonSerializable(typeof(JingleTargetType))]
[JsonSerializable(typeof(JingleStateChangedEvent))]
// Text-to-speech wire contract: provider type, voice list and
// synthesis request/result.
[JsonSerializable(typeof(TtsProviderType))]
[JsonSerializable(typeof(TtsVoice))]
[JsonSerializable(typeof(TtsVoice[]))]
[JsonSerializable(typeof(List<TtsVoice>))]
[JsonSerializable(typeof(TtsSynthesisRequest))]
[JsonSerializable(typeof(TtsSynthesisResult))]
// Console EQ and compressor presets, together with the PresetStore that
// persists them.
[JsonSerializable(typeof(EqPreset))]
[JsonSerializable(typeof(List<EqPreset>))]
[JsonSerializable(typeof(CompressorPreset))]
[JsonSerializable(typeof(List<CompressorPreset>))]
[JsonSerializable(typeof(PresetStore))]
// Users, workspace assignments and sessions.
[JsonSerializable(typeof(OBMENIA.Core.Domain.Entities.User))]
[JsonSerializable(typeof(List<User>))]
[JsonSerializable(typeof(WorkspaceAssignment))]
[JsonSerializable(typeof(List<WorkspaceAssignment>))]
[JsonSerializable(typeof(AuthSession))]
// Schedule editor — TaskExecutedEvent is the payload envelope on the
// task stream the UI subscribes to.
[JsonSerializable(typeof(TaskExecutedEvent))]
[JsonSerializable(typeof(TaskStateChangedEvent))]
// Library domain events published through the Library topic.
[JsonSerializable(typeof(LibraryUpdatedEvent))]
[JsonSerializable(typeof(LibraryScanProgressEvent))]
[JsonSerializable(typeof(LibraryScanCompletedEvent))]
// System-internal "something happened" topics — every event published on
// the bus must be registered here.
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
// SchedulerStatus — returned by the scheduler status endpoint.
[JsonSerializable(typeof(SchedulerStatus))]
// Media library: files, folders, search filter and sort column, plus the
// Guid list and DateTimeOffset shapes used by library and status DTOs.
[JsonSerializable(typeof(MediaFile))]
[JsonSerializable(typeof(List<MediaFile>))]
[JsonSerializable(typeof(LibraryFolder))]
[JsonSerializable(typeof(List<LibraryFolder>))]
[JsonSerializable(typeof(LibrarySearchFilter))]
[JsonSerializable(typeof(LibrarySortColumn))]
[JsonSerializable(typeof(List<Guid>))]
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(DateTimeOffset?))]
public partial class ObmeniaJsonContext : JsonSerializerContext;
