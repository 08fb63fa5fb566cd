/*
 * Checks that RaopCrypto.DecryptPacket decrypts a packet in place when it is made of whole AES-CBC
 * blocks followed by a short clear tail.
 */
using System.Security.Cryptography;
using OBMENIA.AirPlay.Crypto;

namespace OBMENIA.Tests.AirPlay;

public sealed class RaopCryptoTests
{
    [Fact]
    public void DecryptPacket_decrypts_whole_blocks_in_place_and_leaves_the_tail_clear()
    {
        using var aes = Aes.Create();
        aes.Key = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(16);
        var plain = RandomNumberGenerator.GetBytes(37);
        // 37 random bytes become two encrypted 16-byte blocks (32 bytes, no padding) followed by
        // the last 5 bytes left as they are, so the packet only matches `plain` again if the tail
        // is left alone.
        byte[] packet = [.. aes.EncryptCbc(plain.AsSpan(0, 32), iv, PaddingMode.None), .. plain.AsSpan(32)];

        RaopCrypto.DecryptPacket(aes, iv, packet);

        Assert.Equal(plain, packet);
    }
}
