using System.Text.Json.Serialization;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

// OBMENIA-CORE §2.1, R-CORE-12. System.Text.Json source generation for the whole Core
// model: keeps NativeAOT serialization trimmer-safe (no reflection-driven metadata).
//
// Any domain type gaining a collection property (e.g. Zone.DeviceIds,
// Player.PlaylistSequence) needs its element/collection type registered below --
// System.Text.Json throws InvalidOperationException at runtime for an unregistered
// type, AOT or not.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    IncludeFields = true)]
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

// Value objects.
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.AudioFormat))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.Duration))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.Level))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.Frequency))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.EqualizerSettings))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.CompressorSettings))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.AgcSettings))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.StreamZoneSettings))]

// Stop-reason-aware state enums (R-STRM-11).
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.PlaybackState))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.StopReason))]

// Reused domain enums (PlaybackMode: R-STRM-13; the rest R-APPC-03+).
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
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.AirAlertBecomes))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.AirAlertTriggerConfig))]

// Domain event base + concrete subclasses (R-APPC-09+, R-STRM-14).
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

// Dictionary containers for the level/AGC readings.
[JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::OBMENIA.Core.Events.AgcReading>))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, global::OBMENIA.Core.Events.AudioLevel>))]
[JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::OBMENIA.Core.Events.AudioLevel>))]

// Collection types for entity properties.
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Device>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.InputDevice>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Zone>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.ZoneDefinition[]))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.ZoneDefinition>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Player>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Playlist>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Track>))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.ScheduledTask>))]

// RoutingService / ZoneVolumeService snapshot shapes (R-STRM-14).
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, global::System.Collections.Generic.HashSet<global::System.Guid>>))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, (float, float)>))]
[JsonSerializable(typeof(global::System.Collections.Generic.HashSet<global::System.Guid>))]

// Appearance: UI port contract (PLATFORM.md §2.1), R-UI-08.
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.WorkspaceInfo))]

// Restore-mismatch outcome of the startup state restore.
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.RestoreMismatchInfo))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.MissingZoneInfo))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Abstractions.MissingZoneInfo>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.MissingInputDeviceInfo))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Abstractions.MissingInputDeviceInfo>))]

// Jingles & Prayer Times (R-HINT-08).
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.Jingle))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.Jingle>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.JingleTargetType))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.JingleStateChangedEvent))]
// TTS Announcements (R-HINT-12).
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Enums.TtsProviderType))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsVoice))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsVoice[]))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.ValueObjects.TtsVoice>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisRequest))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.ValueObjects.TtsSynthesisResult))]

// EQ tuning (R-UI-18) - presets in eq_presets.json.
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.EqPreset))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.EqPreset>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.CompressorPreset))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.CompressorPreset>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.PresetStore))]

// Users, workspace assignments and sessions.
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.User))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.User>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.WorkspaceAssignment))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.WorkspaceAssignment>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.AuthSession))]

// Automation - R-AUTO-05..08.
[JsonSerializable(typeof(global::OBMENIA.Core.Events.TaskExecutedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.TaskStateChangedEvent))]

[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.TaskExecutionLog))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.TaskExecutionLog>))]
// Automation - R-AUTO-07 scheduler runtime contract.
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.SchedulerStatus))]

// Library domain model & MediaFile repository (R-LIB-01/02/09/12).
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.MediaFile))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.MediaFile>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Domain.Entities.LibraryFolder))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::OBMENIA.Core.Domain.Entities.LibraryFolder>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.LibrarySearchFilter))]
[JsonSerializable(typeof(global::OBMENIA.Core.Abstractions.LibrarySortColumn))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<global::System.Guid>))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LibraryUpdatedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LibraryScanProgressEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LibraryScanCompletedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.PlaylistChangedEvent))]
[JsonSerializable(typeof(global::System.DateTimeOffset))]
[JsonSerializable(typeof(global::System.DateTimeOffset?))]
// UI multi-user: workspace and settings change events.
[JsonSerializable(typeof(global::OBMENIA.Core.Events.WorkspaceChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.SettingsChangedEvent))]
// Stream Zone Monitor (R-STRM-R2-07).
[JsonSerializable(typeof(global::OBMENIA.Core.Events.StreamZoneStatusChangedEvent))]
// Startup diagnostics - internet, license and air-alarm status events.
[JsonSerializable(typeof(global::OBMENIA.Core.Events.InternetStatusChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.LicenseStatusChangedEvent))]
[JsonSerializable(typeof(global::OBMENIA.Core.Events.UkraineAlarmStatusChangedEvent))]
// Audio device lifecycle & recovery alerts.
[JsonSerializable(typeof(global::OBMENIA.Core.Events.AudioDeviceAlertEvent))]
// Player alerts.
[JsonSerializable(typeof(global::OBMENIA.Core.Events.PlayerAlertEvent))]
public partial class ObmeniaJsonContext : JsonSerializerContext
{
}
