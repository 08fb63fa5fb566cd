using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Source-generated System.Text.Json context for <see cref="UserSettingsWrapper"/>.
/// Registered via [JsonSerializable] so the user-settings file shape is serializable
/// without runtime reflection, written with indentation.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(UserSettingsWrapper))]
public partial class UserSettingsJsonContext : JsonSerializerContext { }
