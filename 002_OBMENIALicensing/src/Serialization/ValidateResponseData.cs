/*
 * Has no properties, so a validate response's data node yields no values.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

public class ValidateResponseData
{
}
