namespace OBMENIA.Api.Serialization;

/// <summary>One station from radio-browser.info's /json/stations/search (its lower-case field names).</summary>
public sealed class RadioBrowserStationDto
{
    public string? name { get; set; }
    public string? country { get; set; }
    public int bitrate { get; set; }
    public string? url { get; set; }
    public string? favicon { get; set; }
}
