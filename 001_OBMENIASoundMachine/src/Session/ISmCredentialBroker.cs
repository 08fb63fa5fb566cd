namespace OBMENIA.SoundMachine.Session;

/// <summary>
/// Turns a username and password into session credentials.
/// </summary>
public interface ISmCredentialBroker
{
	/// <summary>
	/// The username and password come from a saved SmAccount.
	/// </summary>
	Task<SmBrokerResult> CreateSessionAsync(string username, string password, CancellationToken cancellationToken);
}
