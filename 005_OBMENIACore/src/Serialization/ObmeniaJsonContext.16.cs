using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Serialization;

/// <summary>
/// Единый source-generated JSON context для всех обращений к хранилищу
/// (<c>JsonFileConfigurationStore</c>) и для конфигурации (<c>appsettings.json</c>).
/// </summary>
/// <remarks>
/// Source generation обязательна для Native AOT: рефлексионная сериализация не работает
/// под trimming и AOT-компиляцией. Все entity-типы перечислены явно,
/// поэтому при добавлении нового сложного VO или entity необходимо расширить этот контекст.
/// </remarks>
[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, IncludeFields = true, PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[System.Text.Json.Serialization.JsonSerializable(typeof(Device))]
[System.Text.Json.Serialization.JsonSerializable(typeof(InputDevice))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Zone))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ZoneDefinition))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Player))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Playlist))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Track))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ScheduledTask))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Workspace))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WindowState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UiState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<Guid, string>))]         // CueAssignments
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, string>))]       // SettingsStore: ключ→значение
[System.Text.Json.Serialization.JsonSerializable(typeof(AppSettings))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<string>))]                    // UiState: OpenPanes
[System.Text.Json.Serialization.JsonSerializable(typeof(AudioFormat))]                      // VO
[System.Text.Json.Serialization.JsonSerializable(typeof(Duration))]                         // VO
[System.Text.Json.Serialization.JsonSerializable(typeof(Level))]                            // VO
[System.Text.Json.Serialization.JsonSerializable(typeof(Frequency))]                        // VO
[System.Text.Json.Serialization.JsonSerializable(typeof(EqualizerSettings))]               // VO (EQ band)
[System.Text.Json.Serialization.JsonSerializable(typeof(CompressorSettings))]               // VO (Compressor)
[System.Text.Json.Serialization.JsonSerializable(typeof(AgcSettings))]                      // VO (Input-AGC)
[System.Text.Json.Serialization.JsonSerializable(typeof(StreamZoneSettings))]               // VO (Stream-output, спека 079)
[System.Text.Json.Serialization.JsonSerializable(typeof(PlaybackState))]                    // enums.cs
[System.Text.Json.Serialization.JsonSerializable(typeof(StopReason))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PlaybackMode))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SourceType))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProcessAttachmentState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProcessAttachmentState?))]          // state-2: nullable для persistence-сериализации
[System.Text.Json.Serialization.JsonSerializable(typeof(AirPlaySessionState))]              // airplay-step-5: state для ProcessAttachmentChangedEvent
[System.Text.Json.Serialization.JsonSerializable(typeof(AirPlaySessionState?))]             // nullable для persistence-формы (SessionState = null для SoundMachine-сессий)
[System.Text.Json.Serialization.JsonSerializable(typeof(TriggerType))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ActionType))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UserRole))]                           // fix-14: роль пользователя ("admin"/"user" в JSON)
[System.Text.Json.Serialization.JsonSerializable(typeof(VolumeScale))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ZoneKind))]                              // 077: "capture"/"stream" в JSON
[System.Text.Json.Serialization.JsonSerializable(typeof(StreamCodec))]                            // 079: "opus"/"aac" в JSON
[System.Text.Json.Serialization.JsonSerializable(typeof(StreamState))]                            // 079: runtime-состояние соединения
[System.Text.Json.Serialization.JsonSerializable(typeof(Prayer))]                                 // prayer-times-service: enum-значения (Fajr/Sunrise/Dhuhr/Asr/Maghrib/Isha) — ключи Dictionary
[System.Text.Json.Serialization.JsonSerializable(typeof(PrayerCalculationMethod))]                 // prayer-times-service: метод расчёта ("Mwl"/"Isna"/"Egyptian" в JSON)
[System.Text.Json.Serialization.JsonSerializable(typeof(AsrMethod))]                               // prayer-times-service: школа времени ас-ра ("Standard"/"Hanafi" в JSON)
[System.Text.Json.Serialization.JsonSerializable(typeof(HighLatitudeRule))]                        // prayer-times-service: метод коррекции высоких широт
[System.Text.Json.Serialization.JsonSerializable(typeof(AirAlertBecomes))]                        // AirAlertTriggerConfig.BecomesActive
[System.Text.Json.Serialization.JsonSerializable(typeof(AirAlertTriggerConfig))]                  // SettingsStore: текущее значение конфига
[System.Text.Json.Serialization.JsonSerializable(typeof(DomainEvent))]                       // базовый тип событий
[System.Text.Json.Serialization.JsonSerializable(typeof(PlayerStateChangedEvent))]           // playback-start-1
[System.Text.Json.Serialization.JsonSerializable(typeof(PlayerFailoverChangedEvent))]        // spec 100
[System.Text.Json.Serialization.JsonSerializable(typeof(ProcessAttachmentChangedEvent))]     // state-2: триггер ProcessStarted/Stopped + persistence
[System.Text.Json.Serialization.JsonSerializable(typeof(AirPlaySessionChangedEvent))]        // airplay-step-5
[System.Text.Json.Serialization.JsonSerializable(typeof(SoundMachineSessionChangedEvent))]   // sound-machine-3
[System.Text.Json.Serialization.JsonSerializable(typeof(SoundMachineSessionState))]          // sound-machine-3: enum в JSON
[System.Text.Json.Serialization.JsonSerializable(typeof(SoundMachineSourceKind))]            // sound-machine-3: enum в JSON ("system"/"app")
[System.Text.Json.Serialization.JsonSerializable(typeof(PlayerVolumeChangedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ZoneVolumeChangedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RoutingChangedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DuckingChangedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LevelUpdateEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AudioLevel))]                       // UI подписан LevelUpdateEvent
[System.Text.Json.Serialization.JsonSerializable(typeof(AgcReading))]                       // AGC reading для LevelUpdateEvent.AgcByZone
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyDictionary<string, OBMENIA.Core.Events.AgcReading>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, AudioLevel>))]     // LevelUpdateEvent.LevelByZone
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyDictionary<string, AudioLevel>))]
// Сложные коллекции:
[System.Text.Json.Serialization.JsonSerializable(typeof(List<Device>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<InputDevice>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<Zone>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ZoneDefinition[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ZoneDefinition>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<Player>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<Playlist>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<Track>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ScheduledTask>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<Guid, HashSet<Guid>>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<Guid, (float Volume, float UserVolume)>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HashSet<Guid>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WorkspaceInfo))]                    // WorkspaceManager
[System.Text.Json.Serialization.JsonSerializable(typeof(RestoreMismatchInfo))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MissingZoneInfo))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<MissingZoneInfo>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MissingInputDeviceInfo))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<MissingInputDeviceInfo>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Jingle))]                            // playback-start-1
[System.Text.Json.Serialization.JsonSerializable(typeof(List<Jingle>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JingleTargetType))]                  // playback-start-1: "render"/"capture" в JSON
[System.Text.Json.Serialization.JsonSerializable(typeof(JingleStateChangedEvent))]           // Декларативная AOT-сериализация для JSON-шины EventBus
[System.Text.Json.Serialization.JsonSerializable(typeof(TtsProviderType))]                   // Спека 101: "SherpaOnnx"/"Kokoro"/"Piper" в JSON
[System.Text.Json.Serialization.JsonSerializable(typeof(TtsVoice))]                           // Спека 101: value-object голоса
[System.Text.Json.Serialization.JsonSerializable(typeof(TtsVoice[]))]                         // Спека 101: массив для списка голосов
[System.Text.Json.Serialization.JsonSerializable(typeof(List<TtsVoice>))]                     // Спека 101: список голосов адаптера
[System.Text.Json.Serialization.JsonSerializable(typeof(TtsSynthesisRequest))]                // Спека 101: запрос синтеза
[System.Text.Json.Serialization.JsonSerializable(typeof(TtsSynthesisResult))]                 // Спека 101: результат синтеза
[System.Text.Json.Serialization.JsonSerializable(typeof(EqPreset))]                           // 098 step-1: EQ-пресет
[System.Text.Json.Serialization.JsonSerializable(typeof(List<EqPreset>))]                     // 098 step-1
[System.Text.Json.Serialization.JsonSerializable(typeof(CompressorPreset))]                   // 098 step-1
[System.Text.Json.Serialization.JsonSerializable(typeof(List<CompressorPreset>))]            // 098 step-1
[System.Text.Json.Serialization.JsonSerializable(typeof(PresetStore))]                        // 098 step-1: контейнер
[System.Text.Json.Serialization.JsonSerializable(typeof(User))]                              // fix-14: пользователь системы
[System.Text.Json.Serialization.JsonSerializable(typeof(List<User>))]                       // fix-14: список пользователей в user-store
[System.Text.Json.Serialization.JsonSerializable(typeof(WorkspaceAssignment))]               // fix-14: назначение пользователь↔пространство
[System.Text.Json.Serialization.JsonSerializable(typeof(List<WorkspaceAssignment>))]         // fix-14: список назначений в user-store
[System.Text.Json.Serialization.JsonSerializable(typeof(AuthSession))]                        // fix-14: сессия входа
[System.Text.Json.Serialization.JsonSerializable(typeof(TaskExecutedEvent))]                 // step-1 spec 024: реакция на TaskExecutedEvent из шины OBMENIAScheduler
[System.Text.Json.Serialization.JsonSerializable(typeof(TaskStateChangedEvent))]             // fix-27: смена состояния задачи
// Library-задачи (spec 014 step-1).
[System.Text.Json.Serialization.JsonSerializable(typeof(LibraryUpdatedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LibraryScanProgressEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LibraryScanCompletedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PlaylistChangedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WorkspaceChangedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SettingsChangedEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StreamZoneStatusChangedEvent))]       // 079: UI/RDP-статус stream-зон
[System.Text.Json.Serialization.JsonSerializable(typeof(InternetStatusChangedEvent))]          // spec 088: статус доступности интернета
[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseStatusChangedEvent))]          // Lic-Step-4: статус проверки лицензии (Active/Trial/Grace/Blocked)
[System.Text.Json.Serialization.JsonSerializable(typeof(UkraineAlarmStatusChangedEvent))]    // spec ukr-alarm-009-008: статус воздушной тревоги Украины
[System.Text.Json.Serialization.JsonSerializable(typeof(AudioDeviceAlertEvent))]              // блок-2 B1: факт alert-источника аудиопотери вывода
[System.Text.Json.Serialization.JsonSerializable(typeof(PlayerAlertEvent))]                   // блок-2 Bx (#2): факт alert-источника плеера (Failed/HttpThresholdCrossed)
[System.Text.Json.Serialization.JsonSerializable(typeof(TaskExecutionLog))]                  // step-1 spec 014
[System.Text.Json.Serialization.JsonSerializable(typeof(List<TaskExecutionLog>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SchedulerStatus))]                   // fix-18: GetSchedulerStatusResult
[System.Text.Json.Serialization.JsonSerializable(typeof(MediaFile))]                         // step-1 spec 014
[System.Text.Json.Serialization.JsonSerializable(typeof(List<MediaFile>))]                   // страница LibrarySearchResponse.Items
[System.Text.Json.Serialization.JsonSerializable(typeof(LibraryFolder))]                     // step-1 spec 014
[System.Text.Json.Serialization.JsonSerializable(typeof(List<LibraryFolder>))]               // GetTreeRequest ответ
[System.Text.Json.Serialization.JsonSerializable(typeof(LibrarySearchFilter))]               // step-1 spec 014
[System.Text.Json.Serialization.JsonSerializable(typeof(LibrarySortColumn))]                 // step-1 spec 014
[System.Text.Json.Serialization.JsonSerializable(typeof(List<Guid>))]                        // Cmd.Search.ZoneIds
[System.Text.Json.Serialization.JsonSerializable(typeof(DateTimeOffset))]                    // Cmd.Search DateFrom/DateTo nullable
[System.Text.Json.Serialization.JsonSerializable(typeof(DateTimeOffset?))]
public partial class ObmeniaJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
