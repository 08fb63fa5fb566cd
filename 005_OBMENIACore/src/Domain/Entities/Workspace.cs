using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Root object that is serialized when the workspace is saved.
/// </summary>
public class Workspace
{
    public string Version { get; set; } = "1.0";
    public string Name { get; set; } = "Default";
    public List<Device> Devices { get; set; } = new();
    public List<InputDevice> InputDevices { get; set; } = new();
    public List<Zone> Zones { get; set; } = new();
    
    /// <summary>
    /// Workspace-level zone definitions holding the persistent per-channel settings.
    /// </summary>
    public List<ZoneDefinition>? ZoneDefinitions { get; set; }

    public List<Player> Players { get; set; } = new();
    public List<Playlist> Playlists { get; set; } = new();
    /// <summary>
    /// Nullable list, so null and empty are both possible after loading.
    /// </summary>
    public List<Guid>? PlaylistIds { get; set; }
    public List<ScheduledTask> Tasks { get; set; } = new();
    public List<Jingle> Jingles { get; set; } = new();
    public DateTime LastSaved { get; set; }
    
    public WindowState? WindowState { get; set; }
    
    /// <summary>
    /// GUI-specific layout persistence (dock positions, column widths).
    /// </summary>
    public JsonElement? LayoutState { get; set; }

    /// <summary>
    /// Global selections and collapse states.
    /// </summary>
    public UiState? UiState { get; set; }

    /// <summary>
    /// Runtime only; left out of JSON so the saved file carries no path of its own.
    /// </summary>
    [JsonIgnore]
    public string? FilePath { get; set; }
    
    /// <summary>
    /// Runtime change flag; it is never serialized and so always loads as false.
    /// </summary>
    [JsonIgnore]
    public bool IsDirty { get; set; }

    /// <summary>
    /// User account assignments (players and zones the user is allowed to use).
    /// </summary>
    public List<WorkspaceAssignment> Assignments { get; set; } = new();

    public Workspace()
    {
        // Set at construction; deserialization overwrites it with the saved value.
        LastSaved = DateTime.UtcNow;
    }
}
