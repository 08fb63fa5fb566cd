using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using System.Text.Json.Serialization;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// System.Text.Json source-generated context for app settings, serialized through <see cref="UserSettingsWrapper"/>.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(UserSettingsWrapper))]
public partial class UserSettingsJsonContext : JsonSerializerContext
{
}
