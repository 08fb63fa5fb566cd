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
/// OBMENIA-wide <see cref="JsonSerializerContext"/> — закриває serialization-путі,
/// які раніше (Фаза 7.1) йшли через reflection з дефолтними опціями і падали
/// з CA1869 в Debug+build (per-call allocation) і потенційно AOT-trim-ом.
///
/// Source generator використовуємо з CamelCase + WhenWritingNull, що збігається
/// з default ObmeniaJsonOptions.Default у WebDashboard/Program.cs — щоб captured
/// SSE-payload-и чи AppSettings.json не змінили wire-contract.
///
/// Альтернатива
/// Marking entities як [JsonSerializable] не вживали — entities не є
/// serialization-shape-ами (AppSettings мапиться окремим Dto-класом).
/// </summary>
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

// Value objects — sub-types of Zone.PlaybackState / Player.LastVolumeScale.
[JsonSerializable(typeof(AudioFormat))]
[JsonSerializable(typeof(Duration))]
[JsonSerializable(typeof(Level))]
[JsonSerializable(typeof(Frequency))]
[JsonSerializable(typeof(EqualizerSettings))]
[JsonSerializable(typeof(CompressorSettings))]
[JsonSerializable(typeof(AgcSettings))]
[JsonSerializable(typeof(StreamZoneSettings))]

// Enums — повний список Wire-shape-їв.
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
[JsonSerializable(typeof(Core.Domain.Enums.PrayerCalculationMethod))]
[JsonSerializable(typeof(Core.Domain.Enums.AsrMethod))]
[JsonSerializable(typeof(Core.Domain.Enums.HighLatitudeRule))]
[JsonSerializable(typeof(Core.Domain.Enums.AirAlertBecomes))]
[JsonSerializable(typeof(AirAlertTriggerConfig))]

// Domain events — SSE-стрімінг через EventsController, payload шэйпи.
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

// List/array variants — повна repo-load і bulk endpoint shапе, плюс Dictionary
// per-zone routing і player-volume loaders.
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
[JsonSerializable(typeof(Dictionary<Guid, (float Volume, float Pan)>))]
[JsonSerializable(typeof(HashSet<Guid>))]

// Abstractions wire-types (REST responses, бекап).
[JsonSerializable(typeof(WorkspaceInfo))]
[JsonSerializable(typeof(RestoreMismatchInfo))]
[JsonSerializable(typeof(MissingZoneInfo))]
[JsonSerializable(typeof(List<MissingZoneInfo>))]
[JsonSerializable(typeof(MissingInputDeviceInfo))]
[JsonSerializable(typeof(List<MissingInputDeviceInfo>))]

// Phase 7.1.4.1 — Jingles & Scenes entity + event.
[JsonSerializable(typeof(Jingle))]
[JsonSerializable(typeof(List<Jingle>))]
[JsonSerializable(typeof(JingleTargetType))]
[JsonSerializable(typeof(JingleStateChangedEvent))]


// Phase 7.1.4.2 — TTS provider-абстракція: VoiceProvider, services.
[JsonSerializable(typeof(TtsProviderType))]
[JsonSerializable(typeof(TtsVoice))]
[JsonSerializable(typeof(TtsVoice[]))]
[JsonSerializable(typeof(List<TtsVoice>))]
[JsonSerializable(typeof(TtsSynthesisRequest))]
[JsonSerializable(typeof(TtsSynthesisResult))]

// EQ/Compressor presets.
[JsonSerializable(typeof(EqPreset))]
[JsonSerializable(typeof(List<EqPreset>))]
[JsonSerializable(typeof(CompressorPreset))]
[JsonSerializable(typeof(List<CompressorPreset>))]
[JsonSerializable(typeof(PresetStore))]

// Multi-user auth (Phase 7.1.4.3).
[JsonSerializable(typeof(User))]
[JsonSerializable(typeof(List<User>))]
[JsonSerializable(typeof(WorkspaceAssignment))]
[JsonSerializable(typeof(List<WorkspaceAssignment>))]
[JsonSerializable(typeof(AuthSession))]

// Phase 7.1.5 — Task scheduler & Execution log.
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

[JsonSerializable(typeof(Core.Domain.Entities.MediaFile))]
[JsonSerializable(typeof(List<Core.Domain.Entities.MediaFile>))]
[JsonSerializable(typeof(Core.Domain.Entities.LibraryFolder))]
[JsonSerializable(typeof(List<Core.Domain.Entities.LibraryFolder>))]
[JsonSerializable(typeof(Core.Abstractions.LibrarySearchFilter))]
[JsonSerializable(typeof(Core.Abstractions.LibrarySortColumn))]
[JsonSerializable(typeof(List<Guid>))]
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(DateTimeOffset?))]
public partial class ObmeniaJsonContext : JsonSerializerContext;
