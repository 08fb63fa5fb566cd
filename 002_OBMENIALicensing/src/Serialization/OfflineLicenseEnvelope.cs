/*
 * Pairs an OfflineRequest with a separate signature byte array, which System.Text.Json writes
 * under envelope_signature as a Base64 string.
 */
using System.Text.Json.Serialization;
using OBMENIA.Licensing.Models;

namespace OBMENIA.Licensing.Serialization;

public class OfflineLicenseEnvelope
{
    public OfflineLicenseEnvelope(OfflineRequest rqb, byte[] sig)
    {
        request = rqb;
        envelopeSignature = sig;
    }

    [JsonPropertyName("request")]
    public OfflineRequest request { get; set; }
    [JsonPropertyName("envelope_signature")]
    public byte[] envelopeSignature { get; set; }
}
