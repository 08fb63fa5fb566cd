using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace OBMENIA.AirPlay.Crypto;

/// <summary>
/// RAOP cryptography: the Apple-Challenge answer, the AES session key unwrap and the per-packet
/// AES-128-CBC decryption. The first two need the AirPort Express RSA private key, which is
/// protocol data and not in this tree. It is read from Debian's <c>shairport-sync</c> package
/// (3.3.8), whose executable carries the key as a PEM block; without that package installed,
/// challenge answers and encrypted sessions are refused (README).
/// </summary>
internal static class RaopCrypto
{
    private const string KeySource = "/usr/bin/shairport-sync";
    private const string PemBegin = "-----BEGIN RSA PRIVATE KEY-----\n";
    private const string PemEnd = "-----END RSA PRIVATE KEY-----";

    private static readonly Lazy<RSA?> AirPortKey = new(() => LoadKey(KeySource));

    public static bool HasKey => AirPortKey.Value is not null;

    /// <summary>Finds the PEM block in <paramref name="path"/>; null when the file or the block is absent.</summary>
    internal static RSA? LoadKey(string path)
    {
        if (!File.Exists(path))
            return null;
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        var begin = text.IndexOf(PemBegin, StringComparison.Ordinal);
        var end = begin < 0 ? -1 : text.IndexOf(PemEnd, begin, StringComparison.Ordinal);
        if (end < 0)
            return null;
        var rsa = RSA.Create();
        rsa.ImportFromPem(text.AsSpan(begin, end + PemEnd.Length - begin));
        return rsa;
    }

    private static RSA Key => AirPortKey.Value ?? throw new InvalidOperationException(
        $"The AirPort RSA key is not available (no {KeySource}): Apple-Challenge answers and encrypted sessions are refused");

    /// <summary>Base64 as RAOP senders write it, usually without '=' padding.</summary>
    public static byte[] FromBase64(string text)
    {
        text = text.Trim();
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Signs challenge + local address + hardware address (zero-padded to 32 bytes) with a raw
    /// PKCS#1 v1.5 type-1 private-key operation (no DigestInfo), returned as base64 without '='.
    /// </summary>
    public static string SignChallenge(string challengeBase64, IPAddress local, byte[] hardwareAddress)
    {
        var rsa = Key;
        if (local.IsIPv4MappedToIPv6)
            local = local.MapToIPv4();
        byte[] message = [.. FromBase64(challengeBase64), .. local.GetAddressBytes(), .. hardwareAddress];
        if (message.Length < 32)
            Array.Resize(ref message, 32);

        var p = rsa.ExportParameters(true);
        var k = p.Modulus!.Length;
        var block = new byte[k];
        block[1] = 0x01;
        block.AsSpan(2, k - message.Length - 3).Fill(0xFF);
        message.CopyTo(block, k - message.Length);

        var signature = BigInteger.ModPow(
            new BigInteger(block, isUnsigned: true, isBigEndian: true),
            new BigInteger(p.D, isUnsigned: true, isBigEndian: true),
            new BigInteger(p.Modulus, isUnsigned: true, isBigEndian: true));
        var output = new byte[k];
        var bytes = signature.ToByteArray(isUnsigned: true, isBigEndian: true);
        bytes.CopyTo(output, k - bytes.Length);
        return Convert.ToBase64String(output).TrimEnd('=');
    }

    /// <summary>Decrypts <c>a=rsaaeskey</c> (RSA-OAEP with SHA-1) into the 16-byte AES key.</summary>
    public static byte[] UnwrapAesKey(string rsaAesKeyBase64) =>
        Key.Decrypt(FromBase64(rsaAesKeyBase64), RSAEncryptionPadding.OaepSHA1);

    /// <summary>
    /// AES-128-CBC in place over the whole 16-byte blocks, starting from <paramref name="iv"/> for
    /// every packet; a trailing partial block is sent in the clear and left as it is.
    /// </summary>
    public static void DecryptPacket(Aes aes, byte[] iv, Span<byte> packet)
    {
        var blocks = packet[..(packet.Length & ~15)];
        if (!blocks.IsEmpty)
            aes.DecryptCbc(blocks, iv, blocks, PaddingMode.None);
    }
}
