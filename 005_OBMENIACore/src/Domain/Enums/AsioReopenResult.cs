namespace OBMENIA.Core.Domain.Enums;

/// <summary>
/// Outcome of reopening an ASIO device; RateChanged means the sample rate moved.
/// </summary>
public enum AsioReopenResult
{
    Ok,
    RateChanged,
    Failed
}
