using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Utils;

/// <summary>
/// Application instance id and network name (defaults to the local machine name).
/// </summary>
public static class InstanceIdentity
{
    public const int MaxNameLength = 63;

    /// <summary>
    /// Returns true only when a new id was written, so the caller knows the settings need saving. A
    /// missing, unparsable or all-zero id is replaced.
    /// </summary>
    public static bool EnsureInstanceId(AppSettings settings)
    {
        if (Guid.TryParse(settings.InstanceId, out var current) && current != Guid.Empty)
        {
            return false;
        }

        settings.InstanceId = Guid.NewGuid().ToString("D");
        return true;
    }

    /// <summary>
    /// Effective instance name: <see cref="AppSettings.InstanceName"/> when set,
    /// otherwise the local machine name.
    /// </summary>
    public static string ResolveName(AppSettings settings)
    {
        var name = settings.InstanceName?.Trim();
        return string.IsNullOrEmpty(name) ? Environment.MachineName : name!;
    }

    /// <summary>
    /// Returns an error message, or null when the name is acceptable. An empty or whitespace name
    /// passes, because ResolveName then falls back to the machine name.
    /// </summary>
    public static string? ValidateName(string? name)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length > MaxNameLength)
        {
            return $"Instance name cannot exceed {MaxNameLength} characters.";
        }

        // Dots are rejected in the name.
        if (trimmed.Contains('.'))
        {
            return "Instance name cannot contain '.'.";
        }

        return null;
    }
}
