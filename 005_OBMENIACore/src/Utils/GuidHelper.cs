/*
 * Turns a string into a repeatable Guid built from the 16-byte MD5 hash of its UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace OBMENIA.Core.Utils;

public static class GuidHelper
{
    public static Guid Create(string input)
    {
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
        return new Guid(hash);
    }
}
