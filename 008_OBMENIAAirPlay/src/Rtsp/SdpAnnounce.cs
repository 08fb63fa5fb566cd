/*
 * Reads an ANNOUNCE SDP body line by line, accepting LF or CRLF endings. It keeps only the session
 * name, the ALAC fmtp parameters and the rsaaeskey and aesiv values; a body without an fmtp line
 * throws FormatException.
 */
using OBMENIA.AirPlay.Codec;
using OBMENIA.AirPlay.Crypto;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>
/// The ANNOUNCE body: session name, the ALAC <c>a=fmtp</c> line and, for encrypted sessions,
/// the RSA-wrapped AES key and the IV.
/// </summary>
internal sealed class SdpAnnounce
{
    public string? SessionName { get; private init; }

    public required AlacConfig Alac { get; init; }

    /// <summary>Base64 as sent in <c>a=rsaaeskey</c>.</summary>
    public string? RsaAesKey { get; private init; }

    public byte[]? AesIv { get; private init; }

    public bool IsEncrypted => RsaAesKey is not null;

    public static SdpAnnounce Parse(string sdp)
    {
        string? session = null, key = null, iv = null, fmtp = null;
        // If a line appears twice, the later one wins; the fmtp text keeps its payload number and
        // is not trimmed before ParseFmtp.
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("s=", StringComparison.Ordinal)) session = line[2..];
            else if (line.StartsWith("a=rsaaeskey:", StringComparison.Ordinal)) key = line["a=rsaaeskey:".Length..].Trim();
            else if (line.StartsWith("a=aesiv:", StringComparison.Ordinal)) iv = line["a=aesiv:".Length..].Trim();
            else if (line.StartsWith("a=fmtp:", StringComparison.Ordinal)) fmtp = line["a=fmtp:".Length..];
        }

        return new SdpAnnounce
        {
            SessionName = session,
            Alac = AlacConfig.ParseFmtp(fmtp ?? throw new FormatException("ANNOUNCE has no ALAC a=fmtp line")),
            RsaAesKey = key,
            AesIv = iv is null ? null : RaopCrypto.FromBase64(iv),
        };
    }
}
