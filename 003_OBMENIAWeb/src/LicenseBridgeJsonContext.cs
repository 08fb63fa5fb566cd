using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBMENIA.Web;

/// <summary>
/// Source-generated JSON context for license bridge response serialization.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(LicenseResponse))]
public partial class LicenseBridgeJsonContext : JsonSerializerContext
{
}
