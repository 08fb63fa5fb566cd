namespace OBMENIA.SoundMachine.Accounts;

/// <summary>
/// One saved SoundMachine account: a username, a password, and a display name.
/// </summary>
public sealed class SmAccount
{
	/// <summary>
	/// Accounts are matched by Id when saved or deleted, so saving with an existing Id replaces
	/// that entry.
	/// </summary>
	public Guid Id { get; set; }
	public string DisplayName { get; set; } = string.Empty;
	public string Username { get; set; } = string.Empty;
	public string Password { get; set; } = string.Empty;
	public DateTimeOffset CreatedAt { get; set; }
}
