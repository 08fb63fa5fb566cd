using System.Security.Cryptography;
using System.Text;

namespace OBMENIA.SoundMachine.Api;

/// <summary>
/// SoundMachine signs every client request with HMAC-SHA1 keyed by the app secret.
/// <see cref="StringToSign"/> and <see cref="Sign"/> are pure, so they can be checked against fixed vectors without a network.
/// </summary>
internal static class SmSigner
{
	public const string ContentType = "application/json";

	public static string StringToSign(string method, string path, string body, long timestampMs, string appId, string accessToken)
	{
		// Fields are joined with no separator, in this order; the body's UTF-8 byte count, not its
		// character count, goes fourth.
		string[] parts =
		[
			method,
			path,
			ContentType,
			Encoding.UTF8.GetByteCount(body).ToString(System.Globalization.CultureInfo.InvariantCulture),
			timestampMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
			appId,
			accessToken,
			body,
		];

		return string.Concat(parts);
	}

	public static string Sign(string appSecret, string stringToSign)
	{
		// Both key and message are UTF-8 encoded; the result is 40 lowercase hex characters, since
		// SHA-1 gives 20 bytes.
		var hash = HMACSHA1.HashData(Encoding.UTF8.GetBytes(appSecret), Encoding.UTF8.GetBytes(stringToSign));
		return Convert.ToHexStringLower(hash);
	}
}
