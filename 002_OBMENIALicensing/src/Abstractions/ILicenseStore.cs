namespace OBMENIA.Licensing.Abstractions;

/// <summary>
/// Abstracts secure credential storage for the licence.
/// </summary>
public interface ILicenseStore
{
    /// <summary>Stores the JWT licence securely.</summary>
    Task SaveAsync(string jwt);

    /// <summary>Loads the stored JWT. Returns null if none exists.</summary>
    Task<string?> LoadAsync();

    /// <summary>Deletes the stored JWT.</summary>
    Task DeleteAsync();

    /// <summary>
    /// Marks this computer as having consumed its trial license. The marker is kept
    /// separately from the licence file, so it survives deletion of the licence.
    /// </summary>
    Task MarkTrialUsedAsync();

    /// <summary>
    /// Returns true if this computer has previously consumed its trial license.
    /// </summary>
    Task<bool> IsTrialUsedAsync();

    /// <summary>
    /// Returns the app version that was last successfully revalidated with the server, or null when unknown.
    /// Used to detect when the app has been upgraded and requires re-checking the version gate.
    /// </summary>
    Task<string?> GetValidatedVersionAsync();

    /// <summary>Records the app version that has just been successfully validated.</summary>
    Task SetValidatedVersionAsync(string appVersion);

    /// <summary>
    /// The latest timestamp this machine has recorded across licence checks, or
    /// <c>null</c> when no timestamp has been recorded yet.
    /// </summary>
    Task<DateTime?> GetLastSeenUtcAsync();

    /// <summary>
    /// Records the given moment as the latest seen timestamp. The caller is
    /// responsible for only ever passing a forward timestamp — this is a
    /// high-water mark, so passing an earlier time would move it backwards.
    /// </summary>
    Task SetLastSeenUtcAsync(DateTime utc);
}
