using System.Text.Json.Serialization;

namespace OBMENIA.Media.Database;

/// <summary>
/// Source-generated JSON for the playlists.shuffle_order column.
/// </summary>
[JsonSerializable(typeof(List<int>))]
internal sealed partial class MediaJsonContext : JsonSerializerContext;
