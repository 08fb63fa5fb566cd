/*
 * Init-only record that pairs a zone's id and name with a channel index and a stereo flag.
 */
namespace OBMENIA.Api.Contracts;

public sealed record ChannelOccupant
{
    public Guid     ZoneId        { get; init; }
    public string   ZoneName      { get; init; } = string.Empty;
    public int      ChannelIndex  { get; init; }
    public bool     IsStereo      { get; init; }
}
