/*
 * Attribute that picks an ApiResponseConverter for the class or struct it marks.
 */
using System.Text.Json.Serialization;
using OBMENIA.Licensing;

namespace OBMENIA.Licensing;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class ApiResponseConverterAttribute : JsonConverterAttribute
{
    public override JsonConverter? CreateConverter(Type typeToConvert)
    {
        var converterType = typeof(ApiResponseConverter<>);
        // ApiResponse<ActivateResponseData> yields ApiResponseConverter<ActivateResponseData>; a
        // non-generic target has no argument at index 0 and throws here.
        var genericConverterType = converterType.MakeGenericType(typeToConvert.GetGenericArguments()[0]);
        return Activator.CreateInstance(genericConverterType) as JsonConverter;
    }
}
