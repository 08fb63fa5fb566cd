namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// A favourite internet radio station kept in the settings.
/// </summary>
public class RadioStation
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
