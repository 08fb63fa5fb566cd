using System.Text.Json;
using System.Text.Json.Nodes;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.SoundMachine.Api;

/// <summary>
/// Reads SoundMachine answers. The queue item's field names are not in the tree; they follow the
/// snake_case of the play log and error_code (guess).
/// </summary>
internal static class SmParser
{
    /// <summary>
    /// The tracks of a queue/getitem answer, one object or an array of them. An item without a play
    /// instance key or a URL cannot be played or logged and is left out; null gives none.
    /// </summary>
    public static IEnumerable<SoundMachineTrack> ParseTracks(JsonNode? json, DateTimeOffset fetchedAt)
    {
        List<JsonNode?> items = json switch
        {
            JsonArray array => [.. array],
            JsonObject => [json],
            _ => [],
        };

        foreach (var item in items.OfType<JsonObject>())
        {
            string? key = Text(item["play_instance_access_key"]);
            string? url = Text(item["url"]);
            if (key is null || url is null)
                continue;

            bool isMessage = Text(item["type"]) == "message";
            yield return new SoundMachineTrack
            {
                Key = key,
                // Messages have no song id.
                SongId = Text(item["song_id"]) ?? string.Empty,
                Title = Text(item["title"]) ?? string.Empty,
                Artist = Text(item["artist"]),
                Album = Text(item["album"]),
                DurationSeconds = item["duration"] is JsonValue d && d.TryGetValue<double>(out var seconds) ? seconds : 0,
                Url = url,
                ArtworkUrl = Text(item["artwork_url"]),
                IsMessage = isMessage,
                Liked = item["liked"] is JsonValue l && l.TryGetValue<bool>(out var liked) && liked,
                MessageType = isMessage ? Text(item["message_type"]) : null,
                FetchedAt = fetchedAt,
            };
        }
    }

    /// <summary>A string field, or a number's digits (ids come either way); null for anything else.</summary>
    internal static string? Text(JsonNode? node) => node is JsonValue value
        ? value.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => value.ToJsonString(),
            _ => null,
        }
        : null;
}
