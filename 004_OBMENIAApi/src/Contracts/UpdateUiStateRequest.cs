/*
 * Request record of UI state values in which every property is nullable with no default, so any
 * value a caller leaves out arrives as null.
 */
namespace OBMENIA.Api.Contracts;

public sealed record UpdateUiStateRequest
{
    public string? ActiveActivityView { get; init; }
    public string? SelectedZoneId { get; init; }
    public string? DeviceSidePanelView { get; init; }
    public string? SelectedDeviceId { get; init; }
    public string? PlayerTypeFilter { get; init; }
    public string? ZoneFilter { get; init; }
    public string? DeviceTypeFilter { get; init; }
    public string? MatrixPlayerTypeFilter { get; init; }
    public string? MatrixZoneFilter { get; init; }
    /// <summary>
    /// Collections are nullable too, so a null list stays distinct from an empty one.
    /// </summary>
    public List<string>? StreamHistory { get; init; }
    /// <summary>
    /// Display orders are ordered lists of Guids rather than strings.
    /// </summary>
    public List<Guid>? PlayersDisplayOrder { get; init; }
    public List<Guid>? ZonesDisplayOrder { get; init; }
    public string? PlayerSortMode { get; init; }
    public string? ZoneSortMode { get; init; }
    public List<Guid>? DevicesDisplayOrder { get; init; }
    public List<Guid>? InputDevicesDisplayOrder { get; init; }
    public string? DeviceSortMode { get; init; }
    /// <summary>
    /// Nullable bools keep three states, so null differs from false.
    /// </summary>
    public bool? EqSectionCollapsed { get; init; }
    public bool? CompressorSectionCollapsed { get; init; }
    public bool? SourcesSectionCollapsed { get; init; }
    /// <summary>
    /// Maps a Guid key to a tab name string.
    /// </summary>
    public Dictionary<Guid, string>? PlayerDetailTabs { get; init; }
}
