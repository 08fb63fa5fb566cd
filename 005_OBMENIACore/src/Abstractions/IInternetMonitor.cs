/*
 * Reports connectivity as a nullable bool, so it has three states.
 */
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Abstractions;

public interface IInternetMonitor
{
    bool? IsOnline { get; }
}
