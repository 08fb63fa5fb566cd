using System.Collections.Immutable;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Wrapper for app settings. Construct this from OBMENIA.Core's AppSettings.
/// </summary>
public record UserSettingsWrapper(AppSettings AppSettings);
