using System.Text.Json;
using System.Text.Json.Serialization;
using OBMENIA.Licensing.Artifacts;

namespace OBMENIA.Licensing;

/// <summary>
/// The two hardware ids (_serialNumber and _diskVolumeId) are not strongly type proerties (strings), so
/// this converter isn't strictly needed but ensures Empty is the default class instance value - not null
/// and overrides Equals so when used as a key there is no issue with dicts not finding the property
/// by looking after mismatch types.
/// </summary>
public class HardwareIdsJsonConverter : JsonConverter<HardwareIds>
{
    /// <summary>
    /// A JSON null gives HardwareIds.Empty, not a null reference.
    /// </summary>
    public override HardwareIds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return HardwareIds.Empty;

        // Both properties read the same current token, and a null string becomes "".
        return new HardwareIds()
        {
            SerialNumber = _ConvertToNull((Utf8JsonReader originalReader) =>
            {
                // Utf8JsonReader is a struct passed by value, so this reads from a copy and the
                // caller's reader position does not move.
                var rdr = originalReader;
                return rdr.GetString();
            })(reader) ?? "",

            DiskVolumeId = _ConvertToNull((Utf8JsonReader originalReader) =>
            {
                var rdr = originalReader;
                return rdr.GetString();
            })(reader) ?? ""
        };
    }

    /// <summary>
    /// The property names are literal strings, so PropertyNamingPolicy does not rename them.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, HardwareIds value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        // Write the custom property with the value from the other type
        writer.WriteString("SerialNumber", value.SerialNumber);
        writer.WriteString("DiskVolumeId", value.DiskVolumeId);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Helper function to convert to null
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
