/*
 * Builds and checks RTSP Digest challenges. NewNonce makes a 32-character hex nonce from 16 random
 * bytes, and BuildChallenge embeds it in the challenge value. Verify later recomputes the digest
 * from the sender's Authorization header, using that same nonce and the configured password.
 */
using System.Security.Cryptography;
using System.Text;

namespace OBMENIA.AirPlay.Rtsp;

/// <summary>
/// RTSP digest authentication (RFC 2617 without qop, as RAOP senders use it): the response is
/// MD5(MD5(user:realm:password):nonce:MD5(method:uri)) in hex.
/// </summary>
internal static class RtspDigestAuthenticator
{
    private const string Realm = "raop";

    public static string NewNonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static string BuildChallenge(string nonce) => $"Digest realm=\"{Realm}\", nonce=\"{nonce}\"";

    public static bool Verify(string? authorization, string method, string password, string nonce)
    {
        if (authorization is null || !authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            return false;

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in authorization["Digest ".Length..].Split(','))
        {
            var eq = part.IndexOf('=');
            if (eq > 0)
                fields[part[..eq].Trim()] = part[(eq + 1)..].Trim().Trim('"');
        }

        // A reply carrying any other nonce, or no response field, fails before any hashing.
        if (!fields.TryGetValue("nonce", out var sentNonce) || sentNonce != nonce
            || !fields.TryGetValue("response", out var response))
            return false;

        var ha1 = Md5Hex($"{fields.GetValueOrDefault("username")}:{Realm}:{password}");
        // The uri comes from the header itself, not from the request line; a missing username or
        // uri hashes as an empty string.
        var ha2 = Md5Hex($"{method}:{fields.GetValueOrDefault("uri")}");
        return string.Equals(Md5Hex($"{ha1}:{nonce}:{ha2}"), response, StringComparison.OrdinalIgnoreCase);
    }

    private static string Md5Hex(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
