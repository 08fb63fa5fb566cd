namespace OBMENIA.Core.Domain.Enums;

/// <summary>
/// Outcome of reopening an ASIO device; NewRate means the sample rate moved, UnsafeRolledBack that the
/// reopen was undone because it was not safe.
/// </summary>
public enum AsioReopenResult
{
    Reopened,
    NewRate,
    Failure,
    UnsafeRolledBack
}
