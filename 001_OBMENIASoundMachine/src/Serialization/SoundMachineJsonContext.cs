using System.Text.Json.Serialization;

namespace OBMENIA.SoundMachine.Serialization
{
    /// <summary>
    ///  Source-generated JSON context for the Sound Machine account file.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(SmAccountFile))]
    internal sealed partial class SoundMachineJsonContext : JsonSerializerContext
    {
    }
}
