using System.Text.Json.Serialization;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Source-generated JSON serialization context for the user settings file.
/// </summary>
public partial class UserSettingsJsonContext : JsonSerializerContext;
