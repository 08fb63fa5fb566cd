using System.Text.Json.Serialization;


namespace OBMENIA.Audio.Managers;


[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(UserSettingsWrapper))]
public partial class UserSettingsJsonContext : JsonSerializerContext
{
}
