namespace OBMENIA.Audio.Managers;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Domain;
using OBMENIA.Core.Domain.Entities;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(UserSettingsWrapper))]
public partial class UserSettingsJsonContext : JsonSerializerContext { }
