using System.Text.Json;
using System.Text.Json.Serialization;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Serialization;

namespace OBMENIA.Licensing;

/// <summary>
/// This is a type converter for converting API json that has an innner "data" node. For the converter this means
/// that if we know the type of the data we can convert both the outter ApiReponse and the inner type simultaneously.
/// This is needed as a converter is defined in ApiResponseConverterAttribute but I don't know how to pick up the correct 
/// converter from that based on the inner data type. So you can see I am basically calling the defualt converter here.
/// all i really need this for is to set the error node of the ApiResponse. that can't be done with a JsonIncludeAttr because
/// its nested, so I have to do it in the converter.
/// </summary>
/// <typeparam name="T"></typeparam>
public class ApiResponseConverter<T> : JsonConverter<ApiResponse<T>>
{
    private readonly JsonSerializerContext _context;

    /// <summary>
    /// This is the source-generation context that Read passes on to LicensingJson for the full
    /// envelope.
    /// </summary>
    public ApiResponseConverter(JsonSerializerContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Parses the current value into a JsonDocument, turns it back into a JSON string and
    /// deserializes that through the context. Only Success, Error and Data are copied into a new
    /// ApiResponse&lt;T&gt;.
    /// </summary>
    public override ApiResponse<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Read top-level JSON string
        var jsonString = JsonDocument.ParseValue(ref reader).RootElement.ToString();

        // The cast with "as" gives null when the deserialized object is not an ApiResponse<T> of
        // this exact T.
        var resultObj = LicensingJson.Deserialize(jsonString, _context) as ApiResponse<T>;

        // Set the Success and Error properties
        ApiResponse<T> retVal = new()
        {
            Success = resultObj.Success,
            Error = resultObj.Error,
            Data = resultObj.Data,
        };

        return retVal;
    }

    /// <summary>
    /// Passes no options, so default serializer settings apply here instead of the context's naming
    /// and null-skipping rules.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ApiResponse<T> value, JsonSerializerOptions options)
    {
        // Serialize the ApiResponse object with the new data
        JsonSerializer.Serialize(writer, value);
    }
}
