using System.Text.Json;

namespace OBMENIA.Api.UkraineAlarm;

/// <summary>A ukrainealarm.com region: its id, name, type (State = oblast) and parent region id.</summary>
public sealed record Region(string Id, string Name, string Type, string? ParentId);

/// <summary>
/// The regions AirAlert tasks can watch, from the data file shipped with the API
/// (<c>UkraineAlarm/regions.json</c>: the oblast-level regions with their ukrainealarm.com ids).
/// </summary>
public sealed class RegionTree
{
    private readonly Dictionary<string, Region> _byId;

    public RegionTree()
    {
        using var stream = typeof(RegionTree).Assembly.GetManifestResourceStream("OBMENIA.Api.UkraineAlarm.regions.json")
            ?? throw new InvalidOperationException("The region data file is missing from the build.");
        Regions = JsonSerializer.Deserialize<List<Region>>(stream, JsonSerializerOptions.Web) ?? [];
        _byId = Regions.ToDictionary(r => r.Id, StringComparer.Ordinal);
    }

    public IReadOnlyList<Region> Regions { get; }

    /// <summary>True when <paramref name="regionId"/> is <paramref name="ancestorId"/> or lies inside it.</summary>
    public bool IsWithin(string regionId, string ancestorId)
    {
        for (string? id = regionId; id is not null; id = _byId.GetValueOrDefault(id)?.ParentId)
        {
            if (string.Equals(id, ancestorId, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
