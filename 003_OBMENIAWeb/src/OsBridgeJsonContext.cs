using System.Text.Json.Serialization;

namespace OBMENIA.Web;

/// <summary>
/// Source-generated JSON serializer context for OS bridge request/response and window state types.
/// Enables serialization without reflection.
/// </summary>
[JsonSerializable(typeof(OsRequest))]
[JsonSerializable(typeof(OsResponse))]
[JsonSerializable(typeof(WindowStateData))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class OsBridgeJsonContext : JsonSerializerContext;
