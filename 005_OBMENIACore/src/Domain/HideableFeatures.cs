/*
 * Defines the fixed set of feature keys that can be hidden, their display order, and a
 * case-insensitive lookup set. Normalize turns any input collection into known keys only, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBMENIA.Core.Domain;

/// <summary>
/// Elrejthető funkciók kulcsai.
/// </summary>
public static class HideableFeatures
{
    public const string Matrix = "matrix";
    public const string Jingles = "jingles";
    public const string Playlists = "playlists";
    public const string Library = "library";
    public const string Radio = "radio";
    public const string Scheduler = "scheduler";

    /// <summary>Megjelenítési sorrend.</summary>
    public static readonly IReadOnlyList<string> Ordered =
        [Matrix, Jingles, Playlists, Library, Radio, Scheduler];

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(Ordered, StringComparer.OrdinalIgnoreCase);

    /// <summary>Csak ismert kulcsok, sorrendben (ismeretlen vagy duplikált
    /// kulcs nem kerül bele).</summary>
    public static List<string> Normalize(IEnumerable<string> keys)
    {
        // A null collection throws here. Example: ["Radio", "matrix", "foo", "RADIO"] gives
        // ["matrix", "radio"]. Case is ignored, the unknown and duplicate keys drop out, and the
        // result uses the lowercase constants in Ordered sequence.
        HashSet<string> set = new(keys, StringComparer.OrdinalIgnoreCase);
        return Ordered.Where(set.Contains).ToList();
    }
}
