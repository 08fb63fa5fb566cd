/*
 * Declares asynchronous list, lookup, save and delete operations over stored SoundMachine
 * accounts, each keyed by Guid and cancellable through an optional token.
 */
namespace OBMENIA.SoundMachine.Accounts;

/// <summary>Saved SoundMachine accounts.</summary>
public interface ISmAccountStore
{
	Task<IReadOnlyList<SmAccount>> ListAsync(CancellationToken cancellationToken = default);
	Task<SmAccount?> GetAsync(Guid id, CancellationToken cancellationToken = default);
	Task SaveAsync(SmAccount account, CancellationToken cancellationToken = default);
	Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
