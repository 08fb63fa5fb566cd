/*
 * Has no properties, so any fields under a deactivation response's data node are skipped.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Serialization;

public class DeactivateResponseData
{
}
