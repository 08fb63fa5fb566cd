using System.Net.Http;

namespace OBMENIA.SoundMachine.Api;

/// <summary>
/// The authenticated SoundMachine client. Credentials are passed with every request.
/// </summary>
public interface ISmApi
{
	/// <summary>
	/// Returns an SmResult rather than throwing; a failure with no response arrives with Status 0.
	/// </summary>
	Task<SmResult> SendAsync(HttpMethod method, string path, string? body, SmCredentials credentials, CancellationToken cancellationToken);
}
