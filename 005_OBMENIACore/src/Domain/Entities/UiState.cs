using System;
using System.Collections.Generic;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Persisted interface state; null members mean no saved choice, so the default view or ordering
/// applies.
/// </summary>
public class UiState
{
    public string? ActiveActivityView { get; set; }
    public string? SelectedZoneId { get; set; }

    // RightSidePanels mode per activity
    public string? DeviceSidePanelView { get; set; } // "DeviceDetails", "EqEditor", "CompressorEditor", "ZoneProperties"
    /// <summary>
    /// Ids are kept as strings, so they are never parsed or validated here.
    /// </summary>
    public string? SelectedDeviceId { get; set; }

    // Player Filters (persisted)
    public string? PlayerTypeFilter { get; set; } // "All", "Capture", "File", "Stream"
    /// <summary>
    /// Holds "All" or a device id as text.
    /// </summary>
    public string? ZoneFilter { get; set; } // "All", or DeviceId

    // Device Filters (persisted)
    public string? DeviceTypeFilter { get; set; } // "All", "Input", "Output"

    // Matrix Filters (persisted)
    public string? MatrixPlayerTypeFilter { get; set; }
    public string? MatrixZoneFilter { get; set; }

    // Recent stream URLs for dialog history (persisted).
    public List<string>? StreamHistory { get; set; }

    // Explicit display order for list views, empty/null means the
    // default ordering.
    public List<Guid>? PlayersDisplayOrder { get; set; }
    /// <summary>
    /// Any id missing from a display order list is not positioned by it.
    /// </summary>
    public List<Guid>? ZonesDisplayOrder { get; set; }

    // Per setup page display mode/sort.
    public string? PlayerSortMode { get; set; }
    public string? ZoneSortMode { get; set; }

    // Explicit display order for the Setup Rack/List pages (empty/null
    // = default ordering).
    public List<Guid>? DevicesDisplayOrder { get; set; }
    public List<Guid>? InputDevicesDisplayOrder { get; set; }

    // Display mode/sort for devices.
    public string? DeviceSortMode { get; set; }

    // Collapse state (null = default)
    public bool? EqSectionCollapsed { get; set; }
    public bool? CompressorSectionCollapsed { get; set; }
    public bool? SourcesSectionCollapsed { get; set; }

    // Remembered last edit tab per player so the detail view opens on it.
    public Dictionary<Guid, string>? PlayerDetailTabs { get; set; }
}
