/*
 * Holds a reply string and its signature bytes, serialized under auth_reply and reply_signature;
 * System.Text.Json writes byte arrays as Base64 strings.
 */
using System.Text.Json.Serialization;

namespace OBMENIA.Licensing.Models;

public class OfflineRequest
{
    public OfflineRequest(string authReply, byte[] replySig)
    {
        auth_reply = authReply;
        reply_signature = replySig;
    }
    [JsonPropertyName("auth_reply")]
    public string auth_reply { get; set; } = null!;
    [JsonPropertyName("reply_signature")]
    public byte[] reply_signature { get; set; }
}
