namespace OBMENIA.Audio.Managers;

/// <summary>
/// Pure logic for choosing a stream title.
/// </summary>
public static class StreamMetadataSelector
{
    /// <summary>
    /// Picks a display title for an internet radio stream.
    /// </summary>
    /// <param name="routedPlayerIds">Players currently routed to this stream.</param>
    /// <param name="playingPlayers">
    /// All players that are in the Playing state, as (Id, ActiveAsOf, streamTitle) tuples.
    /// </param>
    /// <param name="stationName">The station name (fallback when no player has a title).</param>
    /// <returns>
    /// The title of the routed player with the highest ActiveAsOf, or the
    /// station name if no routed player has a title.
    /// </returns>
    public static string PickTitle(
        IReadOnlyCollection<Guid> routedPlayerIds,
        IReadOnlyList<(Guid Id, long ActiveAsOf, string? StreamTitle)> playingPlayers,
        string stationName)
    {
        // Players not routed here, and titles that are null, empty or whitespace, are ignored.
        // With no match FirstOrDefault gives null and the station name is used. On equal
        // ActiveAsOf the stable sort keeps the earlier entry in playingPlayers.
        return playingPlayers
                   .Where(p => routedPlayerIds.Contains(p.Id) && !string.IsNullOrWhiteSpace(p.StreamTitle))
                   .OrderByDescending(p => p.ActiveAsOf)
                   .Select(p => p.StreamTitle)
                   .FirstOrDefault()
               ?? stationName;
    }
}
