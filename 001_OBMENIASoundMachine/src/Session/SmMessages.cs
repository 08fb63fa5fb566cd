/*
 * Collects the fixed sentences shown to users for SoundMachine session problems as compile-time
 * constants, so every caller shows the same wording.
 */
namespace OBMENIA.SoundMachine.Session;

/// <summary>
/// User-facing sentences. Tooling may match on their exact wording and capitalisation. Do not sentence-case these.
/// </summary>
public static class SmMessages
{
	public const string TakenOver = "Playback from SoundMachine has been stopped because playback was started from another device. SoundMachine limits the number of simultaneous audio streams you can access from its service.";

	public const string AccountInUseElsewhere = "This SoundMachine user is signed in on another computer. Another computer running OBMENIA needs its own SoundMachine account.";
	public const string AccountNotFound = "SoundMachine account not found — re-add it in Settings.";
	/// <summary>
	/// The figures of 6 skips and 10 players exist only in this text; nothing here enforces them.
	/// </summary>
	public const string SkipLimit = "SoundMachine allows 6 skips per hour. Try again later.";
	public const string AccountPlayerLimit = "This SoundMachine account already has 10 players, the maximum SoundMachine recommends. Use another SoundMachine account for more players.";
	public const string NotForMessages = "Not available while a message is playing.";
}
