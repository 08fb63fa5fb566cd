namespace OBMENIA.SoundMachine.Api;

/// <summary>
/// Session credentials brokered by the licence server; every request is signed with them.
/// Compared by value, so a refreshed token counts as different credentials.
/// </summary>
public sealed record SmCredentials(string AppId, string AppSecret, string AccessToken);
