using System.Text.Json;
using System.Text.Json.Serialization;
using OBMENIA.Licensing.Artifacts;

namespace OBMENIA.Licensing;

/// <summary>
/// The three hardware hashes are not strongly typed propertes (all strings) so this converter
/// isn't really strictly needed. But it does make sure that the default is a non null instance
/// of the type and overrides Equals so dictionaries are not confused by mismatch types.
/// </summary>
public class HardwareHashesJsonConverter : JsonConverter<OrganicHashData>
{
    /// <summary>
    /// A JSON null gives OrganicHashData.Empty, so callers always get an instance.
    /// </summary>
    public override OrganicHashData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return OrganicHashData.Empty;

        // All three hashes read the same current token through copies of the reader. Each null
        // string becomes "".
        return new OrganicHashData()
        {
            SerialNumberHash = _ConvertToNull((Utf8JsonReader originalReader) =>
            {
                // This copies the reader struct so the caller's position stays where it was.
                var rdr = originalReader;
                return rdr.GetString();
            })(reader) ?? "",

            DiskVolumeIdHash = _ConvertToNull((Utf8JsonReader originalReader) =>
            {
                var rdr = originalReader;
                return rdr.GetString();
            })(reader) ?? "",

            WindowsManagementHash = _ConvertToNull((Utf8JsonReader originalReader) =>
            {
                var rdr = originalReader;
                return rdr.GetString();
            })(reader) ?? "",
        };
    }

    /// <summary>
    /// The names are fixed literals here, unaffected by the context's snake_case policy.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, OrganicHashData value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        // Write the custom property with the value from the other type
        writer.WriteString("SerialNumberHash", value.SerialNumberHash);
        writer.WriteString("DiskVolumeIdHash", value.DiskVolumeIdHash);
        writer.WriteString("WindowsManagementHash", value.WindowsManagementHash);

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
