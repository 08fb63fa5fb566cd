using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using OBMENIA.Licensing.Artifacts;

namespace OBMENIA.Licensing.Serialization;

/// <summary>
/// The last of the hardware id types, LocalFiles, is defined as a concurrent bag. This converter isn't strictly needed as
/// just Events to string and string[] may suffice. But this guarantees a default instance of the type and overrides Equals and
/// HashCode so it won't confound dictionaries expecting the Type of this (NorganicHashData) and not something else
/// </summary>
public class LocalFilesJsonConverter : JsonConverter<LocalFiles>
{
    /// <summary>
    /// A null token gives LocalFiles.Empty. Otherwise the token is read as a string array of
    /// events.
    /// </summary>
    public override LocalFiles Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return LocalFiles.Empty;

        var retData = new LocalFiles();

        var eventJson = _ConvertToNull((Utf8JsonReader originalReader) =>
        {
            // Deserializing from this copy leaves the caller's reader unmoved.
            var rdr = originalReader;
            return JsonSerializer.Deserialize<string[]>(ref rdr);
        })(reader) ?? [];

        // A null array was replaced by an empty one, so this loop may add nothing.
        foreach (var data in eventJson)
            retData.Events.Add(data);

        return retData;
    }

    public override void Write(Utf8JsonWriter writer, LocalFiles value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        // Events is written as a JSON array nested under an object, as {"Events": [...]}.
        writer.WritePropertyName("Events");
        // This snapshots the concurrent bag into a List, whose order is not guaranteed to match
        // insertion order.
        JsonSerializer.Serialize(
              writer,
              (List<string>)[.. value.Events]                      // can't do ConcurrentBag directly. have to copy it
        );

        writer.WriteEndObject();
    }

    /// <summary>
    /// Convert to null value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="readFunction"></param>
    /// <returns></returns>
    private Func<Utf8JsonReader, T?> _ConvertToNull<T>(Func<Utf8JsonReader, T?> readFunction)
    {
        return (reader) =>
        {
            if (reader.TokenType == JsonTokenType.Null)
                return default; // Return null or default value for nullable types

            return readFunction(reader);
        };
    }
}
