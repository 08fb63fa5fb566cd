/*
 * Scheduler vocabulary: what fires a task, what action it runs, and which air-alert change a
 * trigger waits for.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Core.Domain.Enums;

public enum TriggerType
{
    Once,
    Daily,
    Weekly,
    Interval,
    Cron,
    PrayerTime,
    AirAlert
}

public enum ActionType
{
    PlayerControl,
    ZoneControl,
    LoadWorkspace,
    SaveWorkspace,
    EnableTask,
    DisableTask,
    JinglePlay,
    InvertTask,
    PlayerVolume,
    ZoneVolume,
    RoutingControl
}

/// <summary>
/// This attribute makes System.Text.Json write this enum by member name, so renaming a member
/// breaks saved data.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AirAlertBecomes>))]
public enum AirAlertBecomes
{
    Red,
    Yellow,
    AnyAlert,
    AllClear
}
